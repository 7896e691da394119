// A stand-in for Unity's engine, which can't be had here: objects, components, behaviours and
// their coroutines, with only the members that the project calls. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// The types are ignored, so AddComponent here adds no required component, unlike Unity,
        /// which adds any that the object lacks.
        /// </summary>
        public RequireComponent(params Type[] types)
        {
        }
    }

    public class Object
    {
        internal static readonly List<GameObject> Objects = new();

        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// A destroyed object tests false, as Unity's do.
        /// </summary>
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// A destroyed object equals null, as Unity's do.
        /// </summary>
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y) || !x && !y;

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// A GameObject goes at the end of the frame, with its children; an asset such as a
        /// texture goes at once.
        /// </summary>
        public static void Destroy(Object value)
        {
            // A destroyed component stays in its object's list, so GetComponent still returns it,
            // though it tests false; Unity removes it at the end of the frame.
            if (value is not GameObject root) value.destroyed = true;
            else foreach (GameObject gameObject in root.Tree()) gameObject.dying = true;
        }

        public static void DontDestroyOnLoad(Object target) => ((GameObject) target).kept = true;

        public static T FindObjectOfType<T>() where T : Object => Live<T>().FirstOrDefault();

        /// <summary>
        /// Copies the original's tree: serialised fields are copied, deep for arrays and
        /// [Serializable] classes, and references into the tree point at the copies.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Clone(original as GameObject ?? ((Component) (object) original).gameObject, null, map);
            foreach ((object from, object to) in map.Where(pair => pair.Key is Component)) CopyFields(from, to, map);
            // The copy is always made active and woken, unlike Unity, whose copy keeps the
            // original's active state, so an inactive prefab here comes out live.
            copy.SetActive(true);
            return (T) map[original];
        }

        internal static IEnumerable<T> Live<T>() =>
            Objects.Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.components).OfType<T>();

        /// <summary>
        /// The end of a frame: objects marked by Destroy go.
        /// </summary>
        internal static void Bury()
        {
            foreach (GameObject gameObject in Objects.Where(gameObject => gameObject.dying).ToList())
            {
                gameObject.destroyed = true;
                gameObject.components.ForEach(component => component.destroyed = true);
                gameObject.transform.parent = null;
                Objects.Remove(gameObject);
            }
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            // Every copy keeps its source's name, while Unity appends "(Clone)" to the name of the
            // root copy.
            var copy = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            copy.transform.parent = parent;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Skip(1))
            {
                map[component] = copy.Attach((Component) Activator.CreateInstance(component.GetType(), true));
            }

            foreach (Transform child in source.transform.children) Clone(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo field in type.GetFields(flags).Where(field => field.IsPublic || field.IsDefined(typeof(SerializeField))))
                {
                    field.SetValue(to, Copy(field.GetValue(from), map));
                }
            }
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object reference:
                    return map.GetValueOrDefault(reference, reference);
                case Array array:
                    var copy = (Array) array.Clone();
                    for (var i = 0; i < array.Length; ++i) copy.SetValue(Copy(array.GetValue(i), map), i);
                    return copy;
                case not null when value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false) && value is not string:
                    object instance = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, instance, map);
                    return instance;
                default:
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool dying, kept;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Objects.Add(this);
        }

        public bool activeSelf { get; internal set; } = true;

        public Transform transform { get; }

        internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here, unlike Unity, which sends them to the
            // behaviours that turn on or off.
            activeSelf = value;
            Wake();
        }

        /// <summary>
        /// Calls Reset, as the editor does when a component is added, then Awake if active.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = Attach((T) Activator.CreateInstance(typeof(T), true));
            (component as MonoBehaviour)?.Call("Reset");
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Components on inactive objects are included, unlike Unity's default, which skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => Tree().SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal IEnumerable<GameObject> Tree() => transform.children.SelectMany(child => child.gameObject.Tree()).Prepend(this);

        /// <summary>
        /// Calls a callback on each of this object's behaviours that has it.
        /// </summary>
        internal void Send(string method, params object[] arguments)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.Call(method, arguments);
        }

        /// <summary>
        /// Awake, once, for each behaviour that is now active.
        /// </summary>
        private void Wake()
        {
            foreach (MonoBehaviour behaviour in Tree().Where(gameObject => gameObject.activeInHierarchy)
                         .SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>().Where(behaviour => !behaviour.awake).ToList())
            {
                behaviour.awake = true;
                behaviour.Call("Awake");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                // The local position and rotation are kept, so the world ones change, while
                // Unity's parent setter keeps the world position and rotation instead.
                _parent?.children.Remove(this);
                (_parent = value)?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0.0F, 0.0F, 1.0F);

        public void Rotate(Vector3 eulers) => localRotation *= Quaternion.Euler(eulers);
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal bool awake, started;

        /// <summary>
        /// Runs to the first yield at once; the host resumes it after.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Host.Resume(new Host.Routine { owner = this, body = routine });

        public void StopAllCoroutines()
        {
            foreach (Host.Routine routine in Host.Routines.Where(routine => routine.owner == this).ToList())
            {
                routine.stopped = true;
                Host.Routines.Remove(routine);
            }
        }

        /// <summary>
        /// Callbacks are private methods found by name. As in Unity, a callback's exception is
        /// logged and the frame goes on.
        /// </summary>
        internal void Call(string method, params object[] arguments)
        {
            if (!Methods.TryGetValue((GetType(), method), out MethodInfo info))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type type = GetType(); info is null && type is not null; type = type.BaseType) info = type.GetMethod(method, flags);
                Methods[(GetType(), method)] = info;
            }

            try
            {
                info?.Invoke(this, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Console.Error.WriteLine(exception.InnerException);
            }
        }
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
}
