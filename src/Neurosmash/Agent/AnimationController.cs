/*
 * Wraps six bool parameters of the attached Animator as properties, with public Enable and Disable
 * calls as the only way other code can change them. Reads go straight to the Animator, so they
 * always report the current parameter values. The avatar starts in the move state, which is the
 * flag AgentController needs before it will move or push. The Environment later sets the stun and
 * roar flags, and the agent sets the push and fall flags.
 */
using UnityEngine;

namespace belviza.Bradetro.Scripts.Neurosmash.Agent
{
    [RequireComponent(typeof(Animator))]
    public class AnimationController : MonoBehaviour
    {
        #region Fields & Properties

        private Animator _animator;

        /// <summary>
        /// Parameter names are hashed once per type, so each get or set passes an int instead of
        /// looking up a string.
        /// </summary>
        private static readonly int IsFallId = Animator.StringToHash("IsFall");
        private static readonly int IsIdleId = Animator.StringToHash("IsIdle");
        private static readonly int IsMoveId = Animator.StringToHash("IsMove");
        private static readonly int IsPushId = Animator.StringToHash("IsPush");
        private static readonly int IsRoarId = Animator.StringToHash("IsRoar");
        private static readonly int IsStunId = Animator.StringToHash("IsStun");

        public bool IsFall
        {
            // No copy is cached here, so a value set on the Animator from anywhere else is seen at
            // once.
            get => _animator.GetBool(IsFallId);
            private set => _animator.SetBool(IsFallId, value);
        }

        public bool IsIdle
        {
            get => _animator.GetBool(IsIdleId);
            private set => _animator.SetBool(IsIdleId, value);
        }

        public bool IsMove
        {
            get => _animator.GetBool(IsMoveId);
            private set => _animator.SetBool(IsMoveId, value);
        }

        public bool IsPush
        {
            get => _animator.GetBool(IsPushId);
            private set => _animator.SetBool(IsPushId, value);
        }

        public bool IsRoar
        {
            get => _animator.GetBool(IsRoarId);
            private set => _animator.SetBool(IsRoarId, value);
        }
        
        public bool IsStun
        {
            get => _animator.GetBool(IsStunId);
            private set => _animator.SetBool(IsStunId, value);
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// The setters are private, so these one-line calls are the public way to clear or raise
        /// each flag.
        /// </summary>
        public void DisableFall() => IsFall = false;
        public void DisableIdle() => IsIdle = false;
        public void DisableMove() => IsMove = false;
        public void DisablePush() => IsPush = false;
        public void DisableRoar() => IsRoar = false;
        public void DisableStun() => IsStun = false;
        
        public void EnableFall() => IsFall = true;
        public void EnableIdle() => IsIdle = true;
        public void EnableMove() => IsMove = true;
        public void EnablePush() => IsPush = true;
        public void EnableRoar() => IsRoar = true;
        public void EnableStun() => IsStun = true;

        #endregion

        #region Callbacks

        private void Awake()
        {
            _animator = GetComponent<Animator>();
            
            IsFall = false;
            IsIdle = false;
            // Move starts true because AgentController.FixedUpdate does nothing until this flag is
            // set.
            IsMove = true;
            IsPush = false;
            IsRoar = false;
            IsStun = false;
        }

        #endregion
    }
}
