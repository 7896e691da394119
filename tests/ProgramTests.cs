/*
 * Runs the built program through Game and checks it end to end: in batch mode, the TCP reset, step
 * and quit commands; launch values from defaults, flags and saved prefs; the port each running
 * instance picks; menu edits accepted or refused; Play and Stop serving and freeing the port; and
 * Draw and Erase showing the render. One test instead drives the singleton in process through Host
 * frames. Each test gets a fresh temporary HOME in _home, so prefs written by one test are not
 * seen by another.
 */
using belviza.Bradetro.Scripts.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace belviza.Bradetro.Tests
{
    /// <summary>
    /// The jobs of the whole program, run as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        private readonly string _home = Game.Home();

        [Fact]
        public void ClientResetsStepsAndQuits()
        {
            // -P sets the port, as a later test's screen shows. The 8 passed to Send below sets
            // the size of the frames read back.
            using var game = new Game(_home, "-batchmode", "-P", "13100", "-T", "1", "-R", "8");
            // Batch mode plays within the first frame, which ends with the screen.
            game.Screen();
            using var stream = Game.Connect(13100);

            // Right after a reset the reply's first two bytes are zero. Command 2 with an action
            // also answers with a full frame.
            Assert.Equal([0, 0], Game.Send(stream, 1, 0, 8)[..2]);
            Game.Send(stream, 2, 1, 8);

            // A lone byte and an unknown command get nothing, and the next Step still answers.
            foreach (byte[] ignored in new byte[][] { [2], [9, 0] })
            {
                stream.Write(ignored);
                Thread.Sleep(300);
                // For either input, nothing may come back within 300 ms.
                Assert.False(stream.DataAvailable);
            }

            Game.Send(stream, 2, 0, 8);

            // A Reset reloads the scene, whose duplicate GameManager counts no instance.
            Game.Send(stream, 1, 0, 8);
            Game.Send(stream, 1, 0, 8);
            Assert.Contains("Instances=1", Game.Prefs(_home));

            // Command 3 quits. The program exits with 0, and the instance count drops back to 0.
            stream.Write([3, 0]);
            Assert.Equal(0, game.Exit());
            Assert.Contains("Instances=0", Game.Prefs(_home));
        }

        [Fact]
        public void LaunchValuesComeFromDefaultsAndFlags()
        {
            using (var game = new Game(_home, "-batchmode"))
            {
                // With no flags and no saved prefs the defaults apply. A 768 resolution gives a
                // frame of 2 + 3·768·768 = 1,769,474 bytes.
                Assert.Contains("Console: IP: 127.0.0.1, Port: 13000, TimeScale: 0.02, Resolution: 768", game.Screen());
                // Batch mode plays at once.
                Assert.Equal(2 + 3 * 768 * 768, Game.Send(Game.Connect(13000), 1, 0, 768).Length);
            }

            // A second fresh HOME keeps this run apart from the first run's prefs.
            using (var game = new Game(Game.Home(), "-batchmode", "--ip", "127.0.0.1", "--port", "13101", "--resolution", "4", "--timescale", "1"))
            {
                Assert.Contains("Console: IP: 127.0.0.1, Port: 13101, TimeScale: 1, Resolution: 4", game.Screen());
                Game.Send(Game.Connect(13101), 1, 0, 4);
            }
        }

        [Fact]
        public void EachRunningInstanceDefaultsToTheNextPort()
        {
            // Both instances share one HOME, so the second finds the first still running and takes
            // 13001. Once both have closed, a third falls back to 13000.
            using var first = new Game(_home);
            Assert.Contains("Port: 13000", first.Screen());
            using var second = new Game(_home);
            Assert.Contains("Port: 13001", second.Screen());

            Assert.Equal(0, first.Close());
            Assert.Equal(0, second.Close());
            using var third = new Game(_home);
            Assert.Contains("Port: 13000", third.Screen());
        }

        [Fact]
        public void ADestroyedSingletonMakesWayForANewOne()
        {
            var first = new GameObject(nameof(Probe)).AddComponent<Probe>();
            Object.Destroy(first.gameObject);
            // A frame runs after Destroy, before Instance is read.
            Host.Frame(0.0F);

            // The next one read is made, and it stays rather than destroying itself as a duplicate.
            Probe second = Singleton<Probe>.Instance;
            Host.Frame(0.0F);
            // Assert.True uses UnityEngine.Object's bool conversion, so this checks that the new
            // Probe is still alive after a frame.
            Assert.True(second);
            Assert.Same(second, Singleton<Probe>.Instance);
        }

        private sealed class Probe : Singleton<Probe>
        {
        }

        [Fact]
        public void AcceptedEditsAreLoggedAndKept()
        {
            using (var game = new Game(_home))
            {
                game.Screen();
                // Each accepted edit is logged on the screen that follows it. Fields are named
                // Port, IP, Resolution and Timescale.
                Assert.Contains("Console: Port was set to 13002.", game.Type("Port 13002"));
                Assert.Contains("Console: Ip was set to 127.0.0.2.", game.Type("IP 127.0.0.2"));
                Assert.Contains("Console: Resolution was set to 16.", game.Type("Resolution 16"));
                Assert.Contains("Console: Timescale was set to 0.5.", game.Type("Timescale 0.5"));
                game.Close();
            }

            using var next = new Game(_home);
            // A new run under the same HOME shows all four edited values, so each of them was
            // saved.
            Assert.Contains("Console: IP: 127.0.0.2, Port: 13002, TimeScale: 0.5, Resolution: 16", next.Screen());
        }

        [Fact]
        public void RefusedEditsRestoreTheField()
        {
            using var game = new Game(_home, "-P", "13103");
            game.Screen();
            foreach ((string line, string log, string field) in new[]
                     {
                         ("Port abc", "abc cannot be set as port.", "Port: 13103"),
                         ("IP localhost", "localhost cannot be set as ip.", "IP: 127.0.0.1"),
                         ("Resolution 0", "0 cannot be set as resolution.", "Resolution: 768"),
                         ("Timescale -1", "-1 cannot be set as timescale.", "Timescale: 0.02")
                     })
            {
                string screen = game.Type(line);
                Assert.Contains($"Console: {log}", screen);
                // The field must show its previous value followed directly by a line end, so
                // nothing of the refused text remains.
                Assert.Contains(field + Environment.NewLine, screen);
            }

            game.Close();
            // The refused values did not reach the prefs, and neither did the port given by -P.
            Assert.DoesNotContain("Port", Game.Prefs(_home));
        }

        [Fact]
        public void PlayServesAndStopFreesThePort()
        {
            using var game = new Game(_home, "-P", "13104", "-R", "4", "-T", "1");
            game.Screen();
            // Two rounds check that Stop frees the port so that the next Play can serve on it
            // again.
            for (var round = 0; round < 2; ++round)
            {
                string playing = game.Type("Play");
                Assert.Contains("Play: disabled", playing);
                Assert.Contains("Stop: enabled", playing);
                // While playing, the port field is printed as disabled.
                Assert.Contains("Port: 13104 (disabled)", playing);
                using var stream = Game.Connect(13104);
                Assert.Equal([0, 0], Game.Send(stream, 1, 0, 4)[..2]);

                string stopped = game.Type("Stop");
                Assert.Contains("Play: enabled", stopped);
                Assert.Contains("Port: 13104" + Environment.NewLine, stopped);
                // Stop closes the connection, so the read returns 0 at end of stream.
                Assert.Equal(0, stream.Read(new byte[1]));
            }
        }

        [Fact]
        public void DrawShowsTheRenderAndEraseHidesIt()
        {
            using var game = new Game(_home);
            // The render is hidden at first, so the printed menu has no line for it.
            Assert.DoesNotContain("Render", game.Screen());

            string drawn = game.Type("Draw");
            Assert.Contains("Render: shown", drawn);
            Assert.Contains("Draw: disabled", drawn);
            Assert.Contains("Erase: enabled", drawn);

            string erased = game.Type("Erase");
            Assert.DoesNotContain("Render", erased);
            Assert.Contains("Draw: enabled", erased);
        }
    }
}
