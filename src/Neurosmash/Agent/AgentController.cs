/*
 * Moves an avatar forward along its facing on every physics step while its animator's move flag is
 * on. It also checks a sphere of radius reach around the weapon against the opponent's layer mask.
 * A hit sets this avatar's push flag and the opponent's fall flag, and once both flags are set the
 * checks stop while movement goes on. AddForce is the separate step that shoves the opponent by
 * changing its rigidbody velocity. Each side reaches the other's flags and rigidbody through its
 * other link, so that link must be assigned.
 */
using UnityEngine;

namespace belviza.Bradetro.Scripts.Neurosmash.Agent
{
    [RequireComponent(typeof(AvatarController))]
    [RequireComponent(typeof(Rigidbody), typeof(Collider))]
    public abstract class AgentController : MonoBehaviour
    {
        #region Fields & Properties

        private Rigidbody _rigidbody;
        private AvatarController _self;

        [SerializeField]
        protected float angularSpeed;

        [SerializeField]
        protected float reach;

        [SerializeField]
        protected float speed;

        [SerializeField]
        protected float strength;

        [SerializeField]
        protected LayerMask layerMask;

        [SerializeField]
        protected AvatarController other;

        [SerializeField]
        protected Transform weapon;

        /// <summary>
        /// Per-step movement: in FixedUpdate, deltaTime is the fixed step, so speed 3.5 with a 0.02
        /// step moves 0.07 units forward.
        /// </summary>
        private Vector3 Displacement => speed * Time.deltaTime * transform.forward;

        /// <summary>
        /// Points from this avatar toward the opponent, scaled to strength: an opponent 2 units
        /// away on x with strength 3.5 gives (3.5, 0, 0).
        /// </summary>
        private Vector3 Force => strength * (other.transform.position - transform.position).normalized;

        #endregion

        #region Methods

        protected virtual void Move()
        {
            _rigidbody.MovePosition(_rigidbody.position + Displacement);
        }

        private void Push()
        {
            // The mask comes from the opponent's controller, so only colliders on the layers that
            // controller names count as a hit.
            if (Physics.CheckSphere(weapon.position, reach, other.AgentController.layerMask))
            {
                _self.AnimationController.EnablePush();
                other.AnimationController.EnableFall();
            }
        }

        public void AddForce()
        {
            // VelocityChange ignores mass and adds Force straight to the opponent's velocity,
            // pushing it away from this avatar.
            other.AgentController._rigidbody.AddForce(Force, ForceMode.VelocityChange);
        }
        
        protected virtual void Reset()
        {
            // Constants
            angularSpeed = 180.0F;
            layerMask = 0;
            other = null;
            
            // Variables
            strength = 3.5F;
            reach = 0.5F;
            speed = 3.5F;
            weapon = null;
        }

        #endregion

        #region Callbacks

        private void Awake()
        {
            _rigidbody = GetComponent<Rigidbody>();
            _self = GetComponent<AvatarController>();
        }

        private void FixedUpdate()
        {
            if (!_self.AnimationController.IsMove) return;

            Move();
            
            // After this avatar's push and the opponent's fall have both begun, no further hit
            // checks run, but Move still runs each step.
            if (_self.AnimationController.IsPush && other.AnimationController.IsFall) return;
            
            Push();
        }

        #endregion
    }
}
