// Stand-in for the Unity engine: time, screen, cursor, logs, application, player prefs, resources, yields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Returns the frame's unscaledTime, so it stays still within a frame, unlike Unity's
        /// realtimeSinceStartup, which reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets it, whereas Unity reports the real window
        /// size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        internal static readonly List<string> Messages = new List<string>();
        internal static event Action<string> MessageLogged;

        public static void Log(object message) => Write(message?.ToString());
        /// <summary>
        /// Marks warnings and errors with a text prefix, where Unity logs them with their own log
        /// type.
        /// </summary>
        public static void LogWarning(object message) => Write("Warning: " + message);
        public static void LogError(object message) => Write("Error: " + message);

        private static void Write(string line)
        {
            Messages.Add(line);
            MessageLogged?.Invoke(line);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, while Unity gives false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        internal static bool QuitRequested { get; set; }
        /// <summary>
        /// Only raises a flag for the host to read; Unity's Quit closes the player.
        /// </summary>
        public static void Quit() => QuitRequested = true;
    }

    /// <summary>Settings kept in a plain key=value file (DORVINIX_PREFS, else the user's data folder).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        internal static string FilePath => Environment.GetEnvironmentVariable("DORVINIX_PREFS")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviNix", "prefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath)
                        ? File.ReadAllLines(FilePath).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
                        : new Dictionary<string, string>();
                }

                return values;
            }
        }

        internal static void Reload() => values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> Registry = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        internal static void ClearLoaded() => Loaded.Clear();

        public static T Load<T>(string path) where T : Object => Get(path) as T;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/') + "/";
            return Registry.Keys.Where(k => k == path || k.StartsWith(prefix)).Select(Get).OfType<T>().ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var resource = (T)Activator.CreateInstance(typeof(T));
            resource.name = Path.GetFileNameWithoutExtension(path);
            return resource;
        }

        private static Object Get(string path)
        {
            if (!Loaded.TryGetValue(path, out Object asset) && Registry.TryGetValue(path, out Func<Object> create))
            {
                Engine.BuildingAssets = true;
                try
                {
                    asset = create();
                }
                finally
                {
                    Engine.BuildingAssets = false;
                }

                Loaded[path] = asset;
            }

            return asset;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal string MethodName;
        internal object Waiting;
        internal float ResumeAt;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
}
