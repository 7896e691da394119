/*
 * Steers two kinds of agent and holds serializable appearance settings. A player agent turns each
 * frame by an Action set from outside. A nonplayer agent periodically picks a noisy heading toward
 * the other agent and turns toward it at a capped rate. Both then hand off to the base class
 * movement.
 */
using System;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

namespace belviza.Bradetro.Scripts.Neurosmash.Agent
{
    public enum Action
    {
        None,
        Left,
        Right,
        Uniform
    }

    [Serializable]
    class Colors
    {
        [SerializeField] internal Color albedo = Color.black;
        [SerializeField] internal Color blue = Color.blue;
        [SerializeField] internal Color green = Color.green;
        [SerializeField] internal Color red = Color.red;

        /// <summary>
        /// Shader property IDs are computed once when the type initialises, so material updates can
        /// use ints instead of string names.
        /// </summary>
        internal static readonly int Albedo = Shader.PropertyToID("_Albedo"),
                                    Blue = Shader.PropertyToID("_Blue"),
                                    Green = Shader.PropertyToID("_Green"),
                                    Red = Shader.PropertyToID("_Red");
    }

    [Serializable]
    class Models
    {
        [SerializeField] internal int arm, body, head, leg, pack;
    }

    [Serializable]
    class Prefabs
    {
        [SerializeField] internal Renderer[] arms, bodies, heads, legs, packs;
    }

    [Serializable]
    class Properties
    {
        [SerializeField] internal float emission = 1f, metallic = 0.5f, smoothness;

        internal static readonly int Base = Shader.PropertyToID("_Base"),
                                    Emission = Shader.PropertyToID("_Emission"),
                                    Mask = Shader.PropertyToID("_Mask"),
                                    Metallic = Shader.PropertyToID("_Metallic"),
                                    Smoothness = Shader.PropertyToID("_Smoothness");
    }

    public class NonplayerController : AgentController
    {
        [SerializeField] private float cooldown = .5f;
        [SerializeField] private float variance = 3.5f;
        private Quaternion _target;
        private float AngularDisplacement => angularSpeed * Time.deltaTime;
        /// <summary>
        /// Gives a random offset on the horizontal plane only, inside a disc of radius variance;
        /// with 3.5, the aim point can shift up to 3.5 units in x and z.
        /// </summary>
        private Vector3 Error { get { var xy = variance * Random.insideUnitCircle; return new Vector3(xy.x, 0, xy.y); } }

        private IEnumerator Ai()
        {
            // Unity object truthiness ends the loop once other is null or destroyed, after which
            // _target keeps its last value.
            while (other)
            {
                _target = Quaternion.LookRotation(other.transform.position + Error - transform.position);

                // The heading is refreshed only every cooldown seconds, so between refreshes the
                // agent keeps turning toward an aim that may be out of date.
                yield return new WaitForSeconds(cooldown);
            }
        }

        protected override void Move()
        {
            // Turns by at most angularSpeed degrees per second, scaled by frame time, so the
            // heading changes gradually.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, _target, AngularDisplacement);

            base.Move();
        }

        protected override void Reset()
        {
            // Restores the same defaults as the field initialisers before the base reset.
            cooldown = .5f;
            variance = 3.5f;

            base.Reset();
        }

        private void Start()
        {
            // The aiming coroutine starts once, and Move relies on it to set _target.
            StartCoroutine(Ai());
        }
    }

    public class PlayerController : AgentController
    {
        public Action Action { get; set; }
        /// <summary>
        /// For Uniform, the int overload Random.Range(-1, 1) returns -1 or 0, and Mathf.Sign maps 0
        /// to 1, so each evaluation turns left or right at full speed.
        /// </summary>
        private Vector3 AngularDisplacement =>
            Action switch
            {
                Action.None => Vector3.zero,
                Action.Left => new Vector3(0, -angularSpeed * Time.deltaTime, 0),
                Action.Right => new Vector3(0, angularSpeed * Time.deltaTime, 0),
                Action.Uniform => new Vector3(0, Mathf.Sign(Random.Range(-1, 1)) * angularSpeed * Time.deltaTime, 0),
                _ => throw new ArgumentOutOfRangeException()
            };

        protected override void Move()
        {
            transform.Rotate(AngularDisplacement);

            base.Move();
        }
    }
}
