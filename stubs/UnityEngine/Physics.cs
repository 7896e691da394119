// A stand-in for Unity's engine, which can't be had here: bodies, box colliders, triggers, the
// sphere query and animator bools with clip events. No gravity, drag or collision response.
using System.Collections.Generic;
using System.Linq;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public enum ForceMode
    {
        VelocityChange = 2
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;

        public Vector3 position => transform.position;

        public void MovePosition(Vector3 position) => transform.position = position;

        /// <summary>
        /// VelocityChange, the only mode the project uses, ignores mass.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public abstract class Collider : Component
    {
        internal List<Collider> touching = new();

        public bool isTrigger;

        internal abstract Numerics.Vector3 Min { get; }

        internal abstract Numerics.Vector3 Max { get; }
    }

    /// <summary>
    /// Axis-aligned in world space: rotation is not counted.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size = new(1.0F, 1.0F, 1.0F);

        internal override Numerics.Vector3 Min => transform.position + center - 0.5F * size;

        internal override Numerics.Vector3 Max => transform.position + center + 0.5F * size;
    }

    public static class Physics
    {
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => Object.Live<Collider>().Any(collider =>
            (layerMask >> collider.gameObject.layer & 1) == 1 &&
            Numerics.Vector3.Distance(Numerics.Vector3.Clamp(position, collider.Min, collider.Max), position) <= radius);

        /// <summary>
        /// Bodies move by their velocity, clip events fall due, and a trigger that a body's
        /// collider no longer touches gets OnTriggerExit.
        /// </summary>
        internal static void Step()
        {
            foreach (Rigidbody body in Object.Live<Rigidbody>()) body.transform.position += Time.fixedDeltaTime * body.velocity;
            foreach (Animator animator in Object.Live<Animator>().ToList()) animator.Play();
            foreach (Collider trigger in Object.Live<Collider>().Where(collider => collider.isTrigger).ToList())
            {
                List<Collider> touching = Object.Live<Collider>()
                    .Where(collider => !collider.isTrigger && collider.GetComponent<Rigidbody>() is not null && Overlaps(trigger, collider)).ToList();
                foreach (Collider left in trigger.touching.Except(touching)) trigger.gameObject.Send("OnTriggerExit", left);
                trigger.touching = touching;
            }
        }

        private static bool Overlaps(Collider a, Collider b)
        {
            Numerics.Vector3 low = Numerics.Vector3.Max(a.Min, b.Min), high = Numerics.Vector3.Min(a.Max, b.Max);
            return Numerics.Vector3.Min(low, high) == low;
        }
    }

    /// <summary>
    /// Bools by hash. Clip events stand in for the animation clips' own: when a bool turns true,
    /// each of its listed methods is called on the object's behaviours that many seconds later.
    /// </summary>
    public class Animator : Component
    {
        private static readonly Dictionary<int, (float seconds, string method)[]> Clips = new();
        private readonly Dictionary<int, bool> _bools = new();
        private readonly List<(float seconds, string method)> _events = new();

        public static int StringToHash(string name) => name.GetHashCode();

        /// <summary>
        /// The host lists a bool's clip events.
        /// </summary>
        public static void Clip(string name, params (float seconds, string method)[] events) => Clips[StringToHash(name)] = events;

        public bool GetBool(int id) => _bools.GetValueOrDefault(id);

        public void SetBool(int id, bool value)
        {
            if (value && !GetBool(id)) _events.AddRange(Clips.GetValueOrDefault(id, []));
            _bools[id] = value;
        }

        internal void Play()
        {
            for (var i = 0; i < _events.Count; ++i) _events[i] = (_events[i].seconds - Time.fixedDeltaTime, _events[i].method);
            foreach ((float seconds, string method) due in _events.Where(clipEvent => clipEvent.seconds < 1E-04F).ToList())
            {
                _events.Remove(due);
                gameObject.Send(due.method);
            }
        }
    }
}
