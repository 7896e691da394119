using System.Reflection;
using belviza.Bradetro.Scripts.Neurosmash.Agent;
using belviza.Bradetro.Scripts.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Environment = belviza.Bradetro.Scripts.Neurosmash.Environment;

namespace belviza.Bradetro.Scripts
{
    /// <summary>
    /// The host's part, which Unity's editor and player did: builds the environment prefab and the
    /// scene "Main" as their saved data would, then runs the loop until Application.Quit.
    /// </summary>
    public static class Program
    {
        #region Methods

        private static void Main()
        {
            Environment prefab = BuildEnvironment();
            SceneManager.Add("Main", () => BuildMain(prefab));
            SceneManager.LoadScene("Main");

            Host.Loop();
        }

        /// <summary>
        /// The prefab is built inactive, so it is never live, and it outlives scene loads.
        /// </summary>
        internal static Environment BuildEnvironment()
        {
            var root = new GameObject("Environment");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);

            // The arena: an avatar that leaves it ends the episode.
            var arena = root.AddComponent<BoxCollider>();
            arena.isTrigger = true;
            arena.size = new Vector3(10.0F, 4.0F, 10.0F);

            var environment = root.AddComponent<Environment>();
            AvatarController player = BuildAvatar<PlayerController>(root, "Player", 8, -2.0F, new Color(0.2F, 0.4F, 0.9F, 1.0F));
            AvatarController nonplayer = BuildAvatar<NonplayerController>(root, "Nonplayer", 9, 2.0F, new Color(0.9F, 0.3F, 0.2F, 1.0F));
            Set(environment, "player", player);
            Set(environment, "nonplayer", nonplayer);
            Set(player.GetComponent<AgentController>(), "other", nonplayer);
            Set(nonplayer.GetComponent<AgentController>(), "other", player);

            // Clip events: the push clip knocks the opponent early and ends the push, the fall
            // clip ends the fall, so a next push can happen.
            Animator.Clip("IsPush", (0.1F, "AddForce"), (0.5F, "DisablePush"));
            Animator.Clip("IsFall", (0.5F, "DisableFall"));

            return environment;
        }

        /// <summary>
        /// The avatars stand on the Z axis facing the centre, so they walk into each other.
        /// </summary>
        private static AvatarController BuildAvatar<T>(GameObject root, string name, int layer, float z, Color albedo) where T : AgentController
        {
            GameObject avatar = BuildChild(root, name);
            avatar.layer = layer;
            avatar.transform.localPosition = new Vector3(0.0F, 0.0F, z);
            avatar.transform.localRotation = Quaternion.LookRotation(new Vector3(0.0F, 0.0F, -z));

            avatar.AddComponent<Animator>();
            avatar.AddComponent<Rigidbody>();
            var body = avatar.AddComponent<BoxCollider>();
            body.center = new Vector3(0.0F, 1.0F, 0.0F);
            body.size = new Vector3(1.0F, 2.0F, 1.0F);
            avatar.AddComponent<AnimationController>();

            // The opponent's Push tests against this agent's mask, which is its own layer.
            var agent = avatar.AddComponent<T>();
            Set(agent, "layerMask", (LayerMask) (1 << layer));
            GameObject weapon = BuildChild(avatar, "Weapon");
            weapon.transform.localPosition = new Vector3(0.0F, 1.0F, 0.75F);
            Set(agent, "weapon", weapon.transform);

            // Two parts a slot; the default models choose the first.
            var look = avatar.AddComponent<AvatarController>();
            var prefabs = (Prefabs) Get(look, "prefabs");
            foreach (FieldInfo slot in typeof(Prefabs).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                slot.SetValue(prefabs, new[] { BuildPart(avatar, slot.Name, 0), BuildPart(avatar, slot.Name, 1) });
            }

            ((Colors) Get(look, "colors")).albedo = albedo;
            return look;
        }

        /// <summary>
        /// Built inactive and woken at the end, as a loaded scene is: the menu first, since
        /// GameManager's Awake logs to it.
        /// </summary>
        private static void BuildMain(Environment prefab)
        {
            var menu = new GameObject("Menu");
            var manager = new GameObject("GameManager");
            menu.SetActive(false);
            manager.SetActive(false);

            BuildChild(manager, "Camera").AddComponent<Camera>();
            Set(manager.AddComponent<GameManager>(), "environment", prefab);

            var menuManager = menu.AddComponent<MenuManager>();
            foreach (string name in new[] { "Draw", "Erase", "Play", "Stop" })
            {
                var button = BuildChild(menu, name).AddComponent<Button>();
                // Stop and Erase start disabled.
                button.interactable = name is "Draw" or "Play";
                Set(menuManager, name.ToLowerInvariant(), button);
            }

            foreach ((string name, string field) in new[] { ("Console", "console"), ("IP", "ip"), ("Port", "port"), ("Resolution", "size"), ("Timescale", "timescale") })
            {
                Set(menuManager, field, BuildChild(menu, name).AddComponent<TMP_InputField>());
            }

            GameObject render = BuildChild(menu, "Render");
            Set(menuManager, "render", render.AddComponent<RawImage>());
            render.SetActive(false);

            menu.SetActive(true);
            manager.SetActive(true);
        }

        private static GameObject BuildChild(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.parent = parent.transform;
            return child;
        }

        private static Renderer BuildPart(GameObject avatar, string slot, int index) => BuildChild(avatar, $"{slot}{index}").AddComponent<Renderer>();

        /// <summary>
        /// Serialised private fields are set by name, as the editor's saved data would.
        /// </summary>
        private static object Get(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        #endregion
    }
}
