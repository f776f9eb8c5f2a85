using System;
using System.IO;
using System.Linq;
using Devolution.Content;
using Devolution.Multiplayer;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Devolution.Tests
{
    // Starts the game exactly as player/ does, and drives it as a player would through the host API.
    public abstract class Game : IDisposable
    {
        protected readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "devolution-test-" + Guid.NewGuid().ToString("N") + ".prefs");

        protected void Start(string cloudProject = "devolution-test")
        {
            Host.Start(GameContent.Create(), "SampleScene", new HostSettings { CloudProjectId = cloudProject, PlayerPrefsPath = PrefsPath });
            Host.Frames(2);
        }

        public void Dispose()
        {
            Host.Stop();
            File.Delete(PrefsPath);
        }

        // Hosts a game from the title screen, as a player does, and waits until the player is in game.
        protected static void HostGame(string name = "Ann")
        {
            Click("Host game");
            Type("Title player name", name);
            Click("Create game");
            Until(() => MultiplayerSession.Instance.InGame);
            Host.Frame();
        }

        protected static string[] Texts => Host.Screen.Where(c => c.Kind != "Texture").Select(c => c.Text).ToArray();
        protected static string Screen => string.Concat(Texts);
        protected static bool Shows(string text) => Texts.Contains(text);

        protected static void Click(string text) => Assert.True(Host.Click(text), $"no enabled button '{text}' on screen: {string.Join(" | ", Texts)}");
        protected static void Type(string control, string text) => Assert.True(Host.Type(control, text), $"no text field '{control}'");
        protected static void Until(Func<bool> condition, float seconds = 30f) => Assert.True(Host.RunUntil(condition, seconds), $"timed out; screen: {string.Join(" | ", Texts)}");
    }
}
