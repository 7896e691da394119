/*
 * Drives one arena through the host a fixed step at a time and checks what its avatars do: the
 * player's turn and walk under each action, the nonplayer's noisy aim and capped turn, the single
 * push when they meet, the episode's end when one leaves, and each avatar's own material. The
 * constructor builds the arena and runs a zero-length frame before any test steps. Dispose loads
 * an empty scene and runs another frame, so the next test starts without this arena. Private state
 * is read by reflection through Field, and Step advances whole frames of Time.fixedDeltaTime.
 */
using System.Reflection;
using belviza.Bradetro.Scripts;
using belviza.Bradetro.Scripts.Neurosmash.Agent;
using UnityEngine;
using UnityEngine.SceneManagement;
using Action = belviza.Bradetro.Scripts.Neurosmash.Agent.Action;
using Environment = belviza.Bradetro.Scripts.Neurosmash.Environment;
using Object = UnityEngine.Object;

namespace belviza.Bradetro.Tests
{
    /// <summary>
    /// One arena from the start's prefab, stepped a frame of one fixed step at a time.
    /// </summary>
    public sealed class EpisodeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own copy of the built
        /// environment.
        /// </summary>
        private readonly Environment _environment = Object.Instantiate(Program.BuildEnvironment());

        public EpisodeTests()
        {
            // Time.timeScale is static and shared by every test, so it is reset here before the
            // first frame.
            Time.timeScale = 1.0F;
            // A zero-length frame lets the new arena run its first frame without any time passing.
            Host.Frame(0.0F);
        }

        /// <summary>
        /// Read by reflection on each access rather than kept in a field.
        /// </summary>
        private AvatarController Player => (AvatarController) Field(_environment, "player");

        private AvatarController Nonplayer => (AvatarController) Field(_environment, "nonplayer");

        [Fact]
        public void PlayerTurnsByItsActionAndWalksForward()
        {
            Transform player = Player.transform;
            // Each pair is an action and its expected change of yaw in degrees over one step. Left
            // gives -3.6 and Right gives +3.6. Uniform is checked only by the size of its turn, so
            // either sign passes.
            foreach ((Action action, float turn) in new[] { (Action.None, 0.0F), (Action.Left, -3.6F), (Action.Right, 3.6F), (Action.Uniform, 3.6F) })
            {
                // The action is handed over as the environment's raw input byte.
                _environment.Input = (byte) action;
                float yaw = Yaw(player);
                Vector3 position = player.position;
                Step();

                Assert.Equal(turn, action == Action.Uniform ? Math.Abs(Yaw(player) - yaw) : Yaw(player) - yaw, 3);
                // Whatever the action, each step moves the player 0.07 units. The next assertion
                // requires that move to lie along the forward vector after the step.
                Assert.Equal(0.07F, (player.position - position).magnitude, 4);
                Assert.Equal(0.0F, (player.position - position - 0.07F * player.forward).magnitude, 4);
            }
        }

        [Fact]
        public void NonplayerTurnsTowardANoisyAimAtThePlayer()
        {
            Transform nonplayer = Nonplayer.transform;
            // The nonplayer's aim, read as a rotation from its controller's private _target.
            var aim = (Quaternion) Field(Nonplayer.AgentController, "_target");
            // The aim points within variance of the player.
            Vector3 toPlayer = Player.transform.position - nonplayer.position, ray = aim * new Vector3(0.0F, 0.0F, 1.0F);
            // ray is a unit vector, so the cross product's length is the aim's perpendicular miss
            // at the player's distance. It must stay within 3.5 units.
            Assert.InRange(System.Numerics.Vector3.Cross(toPlayer, ray).Length(), 0.0F, 3.5F);

            // At most angularSpeed × 0.02 a step, and no overshoot.
            for (var step = 0; step < 20; ++step)
            {
                // The angle left before this step. After the step it must be 3.6 smaller, or zero
                // without passing the aim, within 0.1.
                float left = Quaternion.Angle(nonplayer.rotation, aim);
                Step();
                Assert.Equal(Math.Max(0.0F, left - 3.6F), Quaternion.Angle(nonplayer.rotation, aim), 0.1F);
            }

            // After six more frames a new aim must have been chosen while the player still exists.
            Step(6);
            Assert.NotEqual(aim, (Quaternion) Field(Nonplayer.AgentController, "_target"));

            // Once the player is gone, the aim stays.
            Object.Destroy(Player.gameObject);
            // One step passes before sampling, so the aim read here is the one held after the
            // player is gone.
            Step();
            aim = (Quaternion) Field(Nonplayer.AgentController, "_target");
            Step(30);
            Assert.Equal(aim, (Quaternion) Field(Nonplayer.AgentController, "_target"));
        }

        [Fact]
        public void MeetingAvatarsPushEachOtherAwayOnce()
        {
            // Steps until either avatar pushes. The check fails if no push has begun after 101
            // steps.
            for (var steps = 0; !Player.AnimationController.IsPush && !Nonplayer.AnimationController.IsPush; ++steps)
            {
                Assert.InRange(steps, 0, 100);
                Step();
            }

            // Each weapon touches its own body too: only the opponent's layer counts, once they meet.
            Assert.InRange((Player.transform.position - Nonplayer.transform.position).magnitude, 0.0F, 1.9F);

            (AvatarController pusher, AvatarController opponent) = Player.AnimationController.IsPush ? (Player, Nonplayer) : (Nonplayer, Player);
            // The pushed avatar must already be falling in the step in which the push starts.
            Assert.True(opponent.AnimationController.IsFall);
            // The direction from pusher to opponent when the push begins, used below to check the
            // direction of the knock.
            Vector3 away = (opponent.transform.position - pusher.transform.position).normalized;

            // The push clip's AddForce, 0.1 s in; no other knock until the push is over at 0.5 s.
            Step(5);
            // A velocity of 3.5 with a dot product above 0.9 means a knock of that size within
            // about 26 degrees of away.
            Vector3 velocity = opponent.GetComponent<Rigidbody>().velocity;
            Assert.Equal(3.5F, velocity.magnitude, 3);
            Assert.True(System.Numerics.Vector3.Dot(velocity.normalized, away) > 0.9F);
            // Nineteen more frames make 24 since the push began. The velocity must be exactly
            // unchanged, since the stub physics has no drag.
            Step(19);
            Assert.Equal(velocity, opponent.GetComponent<Rigidbody>().velocity);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeavingTheArenaEndsTheEpisode(bool nonplayerLeaves)
        {
            (AvatarController loser, AvatarController winner) = nonplayerLeaves ? (Nonplayer, Player) : (Player, Nonplayer);
            Step();
            // While both avatars are inside, the output is two zero bytes.
            Assert.Equal([0, 0], _environment.Output);

            // Twenty units along z puts the loser outside the arena for the next step to notice.
            loser.transform.position = new Vector3(0.0F, 0.0F, 20.0F);
            Step();
            // The first byte becomes 1 either way. The second is 10 only when the nonplayer is the
            // one that left.
            Assert.Equal([1, (byte) (nonplayerLeaves ? 10 : 0)], _environment.Output);
            Assert.True(loser.AnimationController.IsStun && !loser.AnimationController.IsRoar);
            Assert.True(winner.AnimationController.IsRoar && !winner.AnimationController.IsStun);
        }

        [Fact]
        public void EachAvatarWearsItsOwnMaterial()
        {
            foreach (AvatarController avatar in new[] { Player, Nonplayer })
            {
                // The material each avatar holds in its private _material field.
                var material = (Material) Field(avatar, "_material");
                var colors = (Colors) Field(avatar, "colors");
                var prefabs = (Prefabs) Field(avatar, "prefabs");
                Assert.Equal("Neurosmash/Agent", material.shader.name);
                Assert.NotNull(material.GetTexture(Properties.Base));
                Assert.NotNull(material.GetTexture(Properties.Mask));
                Assert.Equal(colors.albedo, material.GetColor(Colors.Albedo));
                Assert.Equal(0.5F, material.GetFloat(Properties.Metallic));
                Assert.All(avatar.GetComponentsInChildren<Renderer>(), renderer => Assert.Same(material, renderer.sharedMaterial));
                // Before any change, only the first of the two head parts is active.
                Assert.Equal([true, false], prefabs.heads.Select(part => part.gameObject.activeSelf));

                // Refresh after a change keeps the material and shows the new choice.
                ((Models) Field(avatar, "models")).head = 1;
                colors.red = Color.white;
                avatar.Refresh();
                Assert.Same(material, Field(avatar, "_material"));
                Assert.Equal(Color.white, material.GetColor(Colors.Red));
                Assert.Equal([false, true], prefabs.heads.Select(part => part.gameObject.activeSelf));
            }

            // The two albedo colours differ, so the avatars cannot be sharing one material.
            Assert.NotEqual(((Material) Field(Player, "_material")).GetColor(Colors.Albedo), ((Material) Field(Nonplayer, "_material")).GetColor(Colors.Albedo));
        }

        public void Dispose()
        {
            // Loading the empty scene and running a frame removes this test's arena before the
            // next test builds its own.
            SceneManager.LoadScene("None");
            Host.Frame(0.0F);
        }

        /// <summary>
        /// Walks from the runtime type up through its base types until one declares a nonpublic
        /// instance field of that name. This finds fields declared on a base class too.
        /// </summary>
        private static object Field(object target, string name)
        {
            for (Type type = target.GetType(); ; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field is not null) return field.GetValue(target);
            }
        }

        private static void Step(int frames = 1)
        {
            // Each frame lasts one Time.fixedDeltaTime, so frame counts here are the fixed steps
            // the numbers above assume; for example, five frames reach the push event at 0.1 s.
            for (var frame = 0; frame < frames; ++frame) Host.Frame(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Heading about the y axis in degrees, with 0 along +z and positive toward +x. A forward
        /// of (1, 0, 0) gives 90.
        /// </summary>
        private static float Yaw(Transform transform) => MathF.Atan2(transform.forward.x, transform.forward.z) * 180.0F / MathF.PI;
    }
}
