/*
 * Checks the title screen straight after Start. It confirms that the session object carries its
 * networking components and that the four title buttons are enabled. It also checks that title
 * settings change volume and display and that the volume survives a restart. The last tests cover
 * a short join code being refused, Create game with no cloud project, and Quit stopping the
 * program.
 */
using System.Linq;
using Devolution.Multiplayer;
using StandIn;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class TitleScreenTests : Game
    {
        [Fact]
        public void StartingBuildsTheSessionAndShowsTheTitleScreen()
        {
            Start();
            // GameObject.Find looks the session object up by its name.
            var session = GameObject.Find("Devolution Multiplayer");
            Assert.NotNull(session.GetComponent<MultiplayerSession>());
            Assert.NotNull(session.GetComponent<NetworkManager>());
            Assert.NotNull(session.GetComponent<UnityTransport>());
            Assert.NotNull(session.GetComponent<WorldSync>());
            Assert.Contains("Devolution", Screen);
            // Each action must be an enabled button with exactly that text.
            foreach (var action in new[] { "Host game", "Join game", "Settings", "Quit" })
                Assert.Contains(Host.Screen, c => c.Kind == "Button" && c.Text == action && c.Enabled);
        }

        [Fact]
        public void TitleSettingsSetVolumeAndDisplayAndTheNextStartReadsTheVolumeBack()
        {
            Start();
            Click("Settings");
            Assert.True(Host.Slide(0, .4f));
            Assert.Equal(.4f, AudioListener.volume, 3);
            bool fullScreen = UnityEngine.Screen.fullScreen;
            Click(fullScreen ? "Display: fullscreen" : "Display: windowed");
            Assert.Equal(!fullScreen, UnityEngine.Screen.fullScreen);
            Click("Back");
            Assert.True(Shows("Host game"));
            // Stopping and starting again shows that the volume is saved rather than held in
            // memory only.
            Host.Stop();
            Start();
            Assert.Equal(.4f, AudioListener.volume, 3);
        }

        [Fact]
        public void AJoinCodeShorterThanFourLettersOrDigitsIsRefused()
        {
            Start();
            Click("Join game");
            // "ab-1" cleans to "AB1", which has only three characters, fewer than four, so the
            // join is refused and the code field stays.
            Type("Title join code", "ab-1");
            Click("Join game");
            // One frame lets the refusal message render.
            Host.Frame();
            Assert.True(Shows("Enter the join code your host shared."));
            Assert.True(Shows("Join code"));
            Assert.Equal("AB1", MultiplayerSession.Instance.CodeInput);
        }

        [Fact]
        public void WithoutACloudProjectCreateGameSaysSoAndStartsNothing()
        {
            // An empty cloud project name means no linked project.
            Start(cloudProject: "");
            Click("Host game");
            Click("Create game");
            Host.Frames(3);
            Assert.True(Shows("Online play needs a linked Unity Cloud project. Open Project Settings → Services in Unity."));
            // Nothing is listening and the session is not left busy.
            Assert.False(MultiplayerSession.Instance.Manager.IsListening);
            Assert.False(MultiplayerSession.Instance.Busy);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            Start();
            Click("Quit");
            Assert.False(Host.Running);
        }
    }
}
