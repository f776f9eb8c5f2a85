// The stand-in's own host API (no Unity counterpart): what Unity's player does for a game. Start the player with
// the content, run frames, feed input, click/type/slide GUI controls, read the screen and the log, stop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    // What a Unity project keeps as assets and settings: scenes by name, Resources by path, project settings.
    public sealed class Content
    {
        public Dictionary<string, Action> Scenes { get; } = new();
        public Dictionary<string, Func<UnityEngine.Object>> Resources { get; } = new();
        public string[] Layers { get; } = new string[32];
        public Dictionary<string, int> NavAgentTypes { get; } = new();
    }

    public sealed class HostSettings
    {
        public string CloudProjectId = "";
        public string PlayerPrefsPath = "";
    }

    public static class Host
    {
        public const float FrameTime = 1f / 60f;
        static readonly RuntimeInitializeLoadType[] BeforeScene =
            { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad };

        public static bool Running => PlayerLoop.Running && !Application.QuitRequested;
        public static IReadOnlyList<GuiControl> Screen => UnityEngine.GUI.LastFrame;
        public static IReadOnlyList<string> Log { get { lock (UnityEngine.Debug.Messages) return UnityEngine.Debug.Messages.Select(m => m.type == LogType.Log ? m.message : m.type + ": " + m.message).ToList(); } }

        // Starts the player: the load hooks of every assembly that uses the engine run in their phases around the first scene.
        public static void Start(Content content, string firstScene, HostSettings settings)
        {
            Stop();
            Array.Copy(content.Layers, LayerMask.Names, LayerMask.Names.Length);
            Settings.NavAgentTypes = content.NavAgentTypes;
            Settings.CloudProjectId = settings.CloudProjectId ?? "";
            Settings.PlayerPrefsPath = settings.PlayerPrefsPath ?? "";
            foreach (var (path, build) in content.Resources) UnityEngine.Resources.Builders[path] = build;
            foreach (var (name, build) in content.Scenes) SceneManager.Builders[name] = build;
            var hooks = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(PlayerLoop).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(h => h.attribute != null).ToList();
            void RunHooks(RuntimeInitializeLoadType phase) { foreach (var h in hooks.Where(h => h.attribute.loadType == phase)) h.method.Invoke(null, null); }
            PlayerLoop.Running = true;
            InContext(() =>
            {
                foreach (var phase in BeforeScene) RunHooks(phase);
                SceneManager.Load(firstScene);
                RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
            });
        }

        // Ends the game: every object goes and the engine's state starts over for the next Start.
        public static void Stop()
        {
            // Unity writes PlayerPrefs out when the player quits.
            if (PlayerLoop.Running) { PlayerPrefs.Save(); InContext(PlayerLoop.Reset); }
            PlayerLoop.Reset();
            SceneManager.Reset(); UnityEngine.Resources.Reset(); UnityEngine.Resources.Builders.Clear(); SceneManager.Builders.Clear();
            Time.Reset(); UnityEngine.Input.Reset(); UnityEngine.GUI.Reset(); PlayerPrefs.Reset(); UnityEngine.Screen.Reset(); Cursor.Reset();
            lock (UnityEngine.Debug.Messages) UnityEngine.Debug.Messages.Clear();
            Application.QuitRequested = false;
        }

        static void InContext(Action action)
        {
            var previous = SynchronizationContext.Current;
            PlayerLoop.InstallContext();
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        public static void Frame() { if (Running) InContext(() => PlayerLoop.Frame(FrameTime)); }
        public static void Frames(int count) { for (int i = 0; i < count && Running; i++) Frame(); }
        public static void Run(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

        // Runs frames until the condition holds, for at most the given game time; wall-clock awaits get a moment each frame.
        public static bool RunUntil(Func<bool> condition, float seconds = 30f)
        {
            for (int i = 0; i < seconds / FrameTime && Running; i++)
            {
                if (condition()) return true;
                Frame();
                if (i % 6 == 0) Thread.Sleep(1);
            }
            return condition();
        }

        public static void Press(string key) => UnityEngine.Input.Held.Add(key);
        public static void Release(string key) => UnityEngine.Input.Held.Remove(key);
        public static void Hold(string key, float seconds) { Press(key); Run(seconds); Release(key); Frame(); }
        public static void Tap(string key) { Press(key); Frame(); Release(key); Frame(); }
        public static void MoveMouse(float x, float y) { UnityEngine.Input.PendingDelta += new Vector2(x, y); Frame(); }
        public static void Scroll(float y) { UnityEngine.Input.PendingScroll += new Vector2(0, y); Frame(); }

        // GUI: each acts in the next frame's GUI passes. False when the last frame drew no enabled control of that kind.
        public static bool Click(string text)
        {
            if (!Screen.Any(c => c.Kind == "Button" && c.Text == text && c.Enabled)) return false;
            UnityEngine.GUI.PendingClicks.Add(text);
            Frame();
            UnityEngine.GUI.PendingClicks.Remove(text);
            return true;
        }
        public static bool Type(string controlName, string text)
        {
            if (!Screen.Any(c => c.Kind == "TextField" && c.Name == controlName && c.Enabled)) return false;
            UnityEngine.GUI.PendingText[controlName] = text;
            Frame();
            return true;
        }
        public static bool Slide(int index, float value)
        {
            if (Screen.Count(c => c.Kind == "Slider") <= index) return false;
            UnityEngine.GUI.PendingSliders[index] = value;
            Frame();
            return true;
        }
        public static string CopyBuffer => GUIUtility.systemCopyBuffer;
    }
}
