// Stand-in for Unity's runtime services: Time, Debug, Application, PlayerPrefs, Screen, Cursor and the host's settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // What a Unity project keeps in its settings, handed in by the host.
    internal static class Settings
    {
        internal static Dictionary<string, int> NavAgentTypes = new();
        internal static string CloudProjectId = "";
        internal static string PlayerPrefsPath = "";
    }

    public static class Time
    {
        static float frameDelta = 1f / 60f;
        internal static bool inFixedStep;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime => time;
        /// <summary>
        /// unscaledTime and realtimeSinceStartup just return the summed frame deltas here, unlike
        /// Unity, where realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledDeltaTime => frameDelta;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; private set; }
        internal static void BeginFrame(float delta) { frameDelta = delta; time += delta; frameCount++; }
        internal static void Reset() { time = 0; frameCount = 0; frameDelta = 1f / 60f; fixedDeltaTime = .02f; inFixedStep = false; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        internal static readonly List<(LogType type, string message)> Messages = new();
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            lock (Messages) Messages.Add((type, text));
            Console.Error.WriteLine(type == LogType.Log ? text : type + ": " + text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// This stub ignores the context object, whereas Unity uses it to link the message to that
        /// object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        public static bool isPlaying => PlayerLoop.Running;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string cloudProjectId => Settings.CloudProjectId ?? "";
        internal static bool QuitRequested;
        /// <summary>
        /// This stub only raises a flag, while a built Unity player shuts down when Quit is called.
        /// </summary>
        public static void Quit() => QuitRequested = true;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(Settings.PlayerPrefsPath))
                    foreach (var line in File.ReadAllLines(Settings.PlayerPrefsPath))
                    {
                        int split = line.IndexOf('=');
                        if (split > 0) values[Uri.UnescapeDataString(line[..split])] = Uri.UnescapeDataString(line[(split + 1)..]);
                    }
                return values;
            }
        }
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void Save()
        {
            if (string.IsNullOrEmpty(Settings.PlayerPrefsPath)) return;
            File.WriteAllLines(Settings.PlayerPrefsPath, Values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
        internal static void Reset() => values = null;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static bool fullScreen { get; set; } = true;
        internal static void Reset() { width = 1280; height = 720; fullScreen = true; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static void Reset() { lockState = CursorLockMode.None; visible = true; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }
}
