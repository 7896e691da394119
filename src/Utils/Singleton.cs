/*
 * Keeps one instance of a component for the life of the application. The first instance to wake
 * claims the static slot and survives scene loads, and any later one destroys its own GameObject.
 * Instance finds or creates one on demand.
 */
using UnityEngine;

namespace belviza.Bradetro.Scripts.Utils
{
    public abstract class Singleton<T> : MonoBehaviour where T : Component
    {
        #region Fields & Properties

        private static T _instance;

        /// <summary>
        /// A found or created component is not stored here; the slot is only filled in Awake.
        /// </summary>
        public static T Instance => _instance == null ? FindOrCreateComponentOfType() : _instance;

        private static T FindOrCreateComponentOfType()
        {
            T instance = FindObjectOfType<T>();
            // AddComponent runs Awake at once, so a newly created component registers itself.
            return instance is null ? new GameObject(typeof(T).Name).AddComponent<T>() : instance;
        }

        #endregion

        #region Methods

        protected virtual void Awake()
        {
            if (_instance == null)
            {
                _instance = this as T;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // Destroy takes effect at the end of the frame, so a derived Awake still runs its
                // code after this call.
                Destroy(gameObject);
            }
        }

        #endregion
    }
}
