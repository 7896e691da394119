/*
 * Runs the built program as a separate dotnet process with its own HOME and without
 * XDG_CONFIG_HOME, so its prefs file lands under that directory. Lines are written to its standard
 * input. Its standard output is cut into screens at each empty line, which is the blank line every
 * printed menu ends with. The screens are queued so that Screen and Type can wait for the next
 * whole menu. Static helpers connect to the program's TCP port, retrying until it listens, and
 * trade a two-byte command for a reply frame.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace belviza.Bradetro.Tests
{
    /// <summary>
    /// The built program as a user runs it: its own HOME, lines typed to it, its screen read a
    /// printed menu at a time.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// The limit on every wait here: for a screen, for exit, for the retries to connect, and
        /// for socket reads.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
        private readonly BlockingCollection<string> _screens = new();
        /// <summary>
        /// Holds the lines of the screen being printed until its closing blank line arrives.
        /// </summary>
        private readonly StringBuilder _screen = new();
        private readonly Process _process;

        public Game(string home, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Bradetro.dll"));
            arguments.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["HOME"] = home;
            // Without XDG_CONFIG_HOME the prefs path follows HOME, which is where Prefs looks for
            // it.
            start.Environment.Remove("XDG_CONFIG_HOME");
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, line) =>
            {
                // A null line means the program's output has closed.
                if (line.Data is null) return;
                _screen.AppendLine(line.Data);
                // Only an empty line completes a screen, which is queued with that blank line at
                // its end.
                if (line.Data.Length > 0) return;
                _screens.Add(_screen.ToString());
                _screen.Clear();
            };
            _process.BeginOutputReadLine();
        }

        public static string Home() => Directory.CreateTempSubdirectory().FullName;

        public static string Prefs(string home) => File.ReadAllText(Path.Combine(home, ".config/unity3d/Bradetro/prefs"));

        /// <summary>
        /// The next menu the program prints.
        /// </summary>
        public string Screen() => _screens.TryTake(out string screen, Patience) ? screen : throw new TimeoutException("no screen");

        public string Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            // The program prints one menu after each line it handles, so the reply to a line is
            // the next screen.
            return Screen();
        }

        /// <summary>
        /// End of input closes the window.
        /// </summary>
        public int Close()
        {
            // Closing input makes the program's reader see end of input, which quits the
            // application.
            _process.StandardInput.Close();
            return Exit();
        }

        public int Exit()
        {
            Assert.True(_process.WaitForExit(Patience));
            return _process.ExitCode;
        }

        public static NetworkStream Connect(int port)
        {
            // Retries every 100 ms while the connection is refused. Once Patience has passed, the
            // SocketException is no longer caught and escapes.
            for (var stopwatch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    var client = new TcpClient("127.0.0.1", port);
                    client.ReceiveTimeout = (int) Patience.TotalMilliseconds;
                    return client.GetStream();
                }
                catch (SocketException) when (stopwatch.Elapsed < Patience)
                {
                }
            }
        }

        public static byte[] Send(NetworkStream stream, byte command, byte action, int size)
        {
            stream.Write([command, action]);
            // The reply is two bytes plus three per cell of a size-by-size grid. For size 8 that
            // is 2 + 3·8·8 = 194 bytes.
            var frame = new byte[2 + 3 * size * size];
            stream.ReadExactly(frame);
            return frame;
        }

        public void Dispose()
        {
            // Kills a program that is still running, for example after an assertion has failed.
            if (!_process.HasExited) _process.Kill();
        }
    }
}
