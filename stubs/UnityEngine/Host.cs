// A stand-in for Unity's engine, which can't be had here: the host's frame loop, time, scenes,
// settings and the application, with only the members that the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The host's side: the start runs the loop, tests step one frame at a time.
    /// </summary>
    public static class Host
    {
        internal sealed class Routine
        {
            internal IEnumerator body;
            internal float due;
            internal int frame, step;
            internal MonoBehaviour owner;
            internal bool stopped;
        }

        internal static readonly List<Routine> Routines = new();
        private static int _frames, _steps;
        private static float _held;

        /// <summary>
        /// One frame: a pending scene load, Start for new behaviours, the fixed steps that the
        /// scaled time held reaches, the coroutines due, then the destroys.
        /// </summary>
        public static void Frame(float unscaledDeltaTime)
        {
            SceneManager.Load();
            foreach (MonoBehaviour behaviour in Object.Live<MonoBehaviour>().Where(behaviour => !behaviour.started && !behaviour.gameObject.dying).ToList())
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }

            _held += unscaledDeltaTime * Time.timeScale;
            Time.deltaTime = Time.fixedDeltaTime;
            // A coroutine that sets the time scale to zero after a step stops the steps at once.
            while (Time.timeScale > 0.0F && _held >= Time.fixedDeltaTime)
            {
                _held -= Time.fixedDeltaTime;
                foreach (MonoBehaviour behaviour in Object.Live<MonoBehaviour>().Where(behaviour => behaviour.started).ToList()) behaviour.Call("FixedUpdate");
                Physics.Step();
                ++_steps;
                foreach (Routine routine in Routines.Where(routine => routine.body.Current is WaitForFixedUpdate && routine.step < _steps).ToList()) Resume(routine);
            }

            Time.deltaTime = unscaledDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (Routine routine in Routines.Where(Due).ToList()) Resume(routine);
            Object.Bury();
            ++_frames;
        }

        /// <summary>
        /// Frames on real elapsed time, at most a third of a second each, until Application.Quit.
        /// </summary>
        public static void Loop()
        {
            var clock = Stopwatch.StartNew();
            var last = 0.0;
            for (var first = true; !Application.quitting; first = false)
            {
                double now = clock.Elapsed.TotalSeconds;
                Frame((float) Math.Min(now - last, 1.0 / 3.0));
                last = now;
                Menu.Read(first);
                Thread.Sleep(1);
            }
        }

        internal static void Resume(Routine routine)
        {
            Routines.Remove(routine);
            try
            {
                if (!routine.owner || !routine.body.MoveNext() || routine.stopped) return;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return;
            }

            routine.frame = _frames;
            routine.step = _steps;
            routine.due = Time.time + (routine.body.Current as WaitForSeconds)?.seconds ?? 0.0F;
            Routines.Add(routine);
        }

        private static bool Due(Routine routine) => routine.body.Current switch
        {
            null => routine.frame < _frames,
            WaitForSeconds => Time.time >= routine.due,
            _ => false
        };
    }

    public static class Time
    {
        internal static float time;
        public static float deltaTime, timeScale = 1.0F;
        public static readonly float fixedDeltaTime = 0.02F;
    }

    public static class Application
    {
        internal static bool quitting;

        public static bool isBatchMode => System.Environment.GetCommandLineArgs().Contains("-batchmode");

        /// <summary>
        /// OnApplicationQuit on the live behaviours, once; the loop then ends and the process exits 0.
        /// </summary>
        public static void Quit()
        {
            if (quitting) return;
            foreach (MonoBehaviour behaviour in Object.Live<MonoBehaviour>().ToList()) behaviour.Call("OnApplicationQuit");
            quitting = true;
        }
    }

    /// <summary>
    /// One text file under the user's config folder, read by each Get and written by each Set, so
    /// that processes running at once share it.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string File => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData,
            System.Environment.SpecialFolderOption.Create), "unity3d", AppDomain.CurrentDomain.FriendlyName, "prefs");

        public static int GetInt(string key, int defaultValue = 0) =>
            Get(key) is { } value ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0.0F) =>
            Get(key) is { } value ? float.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Get(key) ?? defaultValue;

        public static void SetInt(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public static void SetFloat(string key, float value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

        public static void SetString(string key, string value) => Set(key, value);

        public static void Save()
        {
        }

        private static Dictionary<string, string> Read() => System.IO.File.Exists(File)
            ? System.IO.File.ReadAllLines(File).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1])
            : new Dictionary<string, string>();

        private static string Get(string key) => Read().GetValueOrDefault(key);

        private static void Set(string key, string value)
        {
            Dictionary<string, string> values = Read();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            // Written aside and moved in, so another process never reads half a file.
            string temporary = File + System.Environment.ProcessId;
            System.IO.File.WriteAllLines(temporary, values.Select(pair => $"{pair.Key}={pair.Value}"));
            System.IO.File.Move(temporary, File, true);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builds = new();
        private static string _active, _pending;

        /// <summary>
        /// The host hands over a scene's build step under its name.
        /// </summary>
        public static void Add(string name, Action build) => Builds[name] = build;

        public static Scene GetActiveScene() => new() { name = _active };

        /// <summary>
        /// Completes at the start of the next frame.
        /// </summary>
        public static void LoadScene(string name) => _pending = name;

        /// <summary>
        /// Every object that DontDestroyOnLoad does not keep goes, then the scene is built anew.
        /// </summary>
        internal static void Load()
        {
            if (_pending is null) return;
            foreach (GameObject root in Object.Objects.Where(gameObject => gameObject.transform.parent is null && !gameObject.kept).ToList())
            {
                Object.Destroy(root);
            }

            Object.Bury();
            (_active, _pending) = (_pending, null);
            Builds.GetValueOrDefault(_active)?.Invoke();
        }
    }
}
