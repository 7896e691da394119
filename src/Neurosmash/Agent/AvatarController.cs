/*
 * Builds an avatar's look and links its two sibling controllers so others can reach them. Refresh
 * makes one material from a named shader and two textures on first use. It then pushes the
 * serialized colors and surface values into that material. It turns on one part per slot by index
 * and gives every active child renderer that same material. Awake caches the animation and agent
 * controllers first, then calls Refresh, so the look is in place before the first frame.
 */
using UnityEngine;

namespace belviza.Bradetro.Scripts.Neurosmash.Agent
{
    [RequireComponent(typeof(AgentController))]
    [RequireComponent(typeof(AnimationController))]
    public class AvatarController : MonoBehaviour
    {
        #region Fields & Properties

        /// <summary>
        /// One material shared by all of this avatar's renderers; it is built on the first Refresh
        /// and reused afterwards.
        /// </summary>
        private Material _material;

        [SerializeField]
        private Colors colors;

        [SerializeField]
        private Models models;

        [SerializeField]
        private Prefabs prefabs;

        [SerializeField]
        private Properties properties;

        public AnimationController AnimationController { get; private set; }

        public AgentController AgentController { get; private set; }

        #endregion

        #region Methods

        public void Refresh()
        {
            // Unity's null check also treats a destroyed material as missing, so the material is
            // built again in that case.
            if (!_material)
            {
                _material = new Material(Shader.Find("Neurosmash/Agent"));
                _material.SetTexture(Properties.Base, Resources.Load<Texture>("AgentBase"));
                _material.SetTexture(Properties.Mask, Resources.Load<Texture>("AgentMask"));
            }

            // The static Colors and Properties members serve as the shader property keys, and the
            // serialized instances supply the values.
            _material.SetColor(Colors.Albedo, colors.albedo);
            _material.SetColor(Colors.Blue, colors.blue);
            _material.SetColor(Colors.Green, colors.green);
            _material.SetColor(Colors.Red, colors.red);

            _material.SetFloat(Properties.Emission, properties.emission);
            _material.SetFloat(Properties.Metallic, properties.metallic);
            _material.SetFloat(Properties.Smoothness, properties.smoothness);

            // Only the entry whose index equals the chosen model stays active. With arm 2 and four
            // arms, entries 0, 1 and 3 turn off. An index outside the array turns all of them off,
            // and null entries are skipped.
            for (var i = 0; i < prefabs.arms.Length; ++i)
            {
                prefabs.arms[i]?.gameObject.SetActive(i == models.arm);
            }

            for (var i = 0; i < prefabs.bodies.Length; ++i)
            {
                prefabs.bodies[i]?.gameObject.SetActive(i == models.body);
            }

            for (var i = 0; i < prefabs.heads.Length; ++i)
            {
                prefabs.heads[i]?.gameObject.SetActive(i == models.head);
            }

            for (var i = 0; i < prefabs.legs.Length; ++i)
            {
                prefabs.legs[i]?.gameObject.SetActive(i == models.leg);
            }

            for (var i = 0; i < prefabs.packs.Length; ++i)
            {
                prefabs.packs[i]?.gameObject.SetActive(i == models.pack);
            }

            // Runs after the parts are switched, because GetComponentsInChildren without arguments
            // skips inactive objects. Only the parts left active receive the material.
            foreach (var meshRenderer in GetComponentsInChildren<Renderer>())
            {
                meshRenderer.sharedMaterial = _material;
            }
        }
        
        private void Reset()
        {
            colors = new Colors();
            models = new Models();
            properties = new Properties();
            prefabs = new Prefabs();
        }

        #endregion

        #region Callbacks

        private void Awake()
        {
            AnimationController = GetComponent<AnimationController>();
            AgentController = GetComponent<AgentController>();

            Refresh();
        }

        #endregion
    }
}
