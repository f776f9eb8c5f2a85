/*
 * Exercises the multiplayer session from the title screen into a hosted game. It covers hosting,
 * the in-game menu, help, settings, ending the game, failed joins, cancelling and account notices.
 * Each test calls Start and most then host with HostGame. Results are checked through
 * MultiplayerSession.Instance, on-screen text and PlayerPrefs. The notice test stops the host and
 * starts again, to prove that what was saved in PlayerPrefs survives a restart.
 */
using System.Linq;
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using Unity.Services.Authentication;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class SessionTests : Game
    {
        /// <summary>
        /// The instance is read fresh each time, because ending a game replaces it with a new one.
        /// </summary>
        static MultiplayerSession Session => MultiplayerSession.Instance;

        [Fact]
        public void HostingPutsTheCleanedNameInGameAtTheScenePlayersPose()
        {
            Start();
            // "  Ann!  " cleans to "Ann".
            HostGame("  Ann!  ");
            Assert.True(Session.Manager.IsHost);
            // A join code is 4 to 12 uppercase letters or digits.
            Assert.Matches("^[A-Z0-9]{4,12}$", Session.JoinCode);
            Assert.True(Shows("JOIN CODE") && Shows(Session.JoinCode));
            Assert.True(Shows("YOUR CREW  /  1 OF 5") && Shows("Ann") && Shows("Host  /  You"));
            Assert.Equal("Ann", PlayerPrefs.GetString("multiplayer.name"));
            // The scene player is the one controller with no NetworkPlayer; Single throws if there
            // is none or more than one.
            var scenePlayer = Object.FindObjectsByType<DevolutionFirstPersonController>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(p => p.GetComponent<NetworkPlayer>() == null);
            // The local networked player takes the scene player's position and rotation.
            Assert.Equal(scenePlayer.transform.position, NetworkPlayer.Local.transform.position);
            Assert.Equal(scenePlayer.transform.rotation, NetworkPlayer.Local.transform.rotation);
            Assert.Equal("Ann", NetworkPlayer.Local.DisplayName.Value.ToString());
        }

        [Fact]
        public void EscapeAndBackToGameCloseTheMenuAndCopyCodeFillsTheCopyBuffer()
        {
            Start();
            HostGame();
            // The menu is open right after hosting, so the first Escape closes it and locks the
            // cursor, and the second Escape reopens it.
            Host.Tap("escape");
            Assert.False(Session.MenuOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Host.Tap("escape");
            Assert.True(Session.MenuOpen);
            Click("Copy code");
            Assert.Equal(Session.JoinCode, Host.CopyBuffer);
            Assert.True(Shows("Copied!"));
            Click("Back to game");
            Assert.False(Session.MenuOpen);
            Assert.False(MultiplayerSession.InputBlocked);
        }

        [Fact]
        public void TheHudShowsTheSharedCashAndTheCrewCard()
        {
            Start();
            HostGame();
            Click("Back to game");
            // The shared cash starts at $20.
            Assert.True(Shows("$20"));
            Assert.True(Shows("Ann"));
        }

        [Fact]
        public void EachHelpTopicShowsItsOwnEntries()
        {
            Start();
            HostGame();
            Click("Help");
            // Each tuple names a topic, text that topic must show, and text from another topic
            // that must be hidden.
            foreach (var (topic, entry, other) in new[] { ("Controls", "WASD", "Your goal"), ("Shop & money", "Your goal", "WASD"), ("Survival", "Watch the road", "Your goal"), ("Multiplayer", "Host and crew", "Watch the road") })
            {
                Click(topic);
                Assert.True(Shows(entry), topic);
                Assert.False(Shows(other), topic);
            }
        }

        [Fact]
        public void InGameSettingsSetVolumeSensitivityWithinItsRangeAndDisplay()
        {
            Start();
            HostGame();
            Click("Settings");
            Assert.True(Host.Slide(0, .3f));
            Assert.Equal(.3f, AudioListener.volume, 3);
            // A value of 9 is clamped to the maximum of 3, and that value is also saved to
            // PlayerPrefs.
            Assert.True(Host.Slide(1, 9f));
            Assert.Equal(3f, DevolutionFirstPersonController.SensitivityMultiplier);
            Assert.Equal(3f, PlayerPrefs.GetFloat("settings.mouseSensitivity"));
            Click("Reset sensitivity");
            Assert.Equal(1f, DevolutionFirstPersonController.SensitivityMultiplier);
            Assert.Equal(1f, PlayerPrefs.GetFloat("settings.mouseSensitivity"));
            bool fullScreen = UnityEngine.Screen.fullScreen;
            // The button's label names the current mode, so clicking it switches to the other
            // mode.
            Click(fullScreen ? "Display: fullscreen" : "Display: windowed");
            Assert.Equal(!fullScreen, UnityEngine.Screen.fullScreen);
        }

        [Fact]
        public void EndGameForEveryoneShutsDownAndReloadsToTheTitleWithTheMessage()
        {
            Start();
            HostGame();
            // The old instance is kept so the wait below can tell when the title screen has built
            // a new session.
            var ended = Session;
            Click("End game for everyone");
            Until(() => MultiplayerSession.Instance != null && MultiplayerSession.Instance != ended && Shows("Host game"));
            Assert.True(Shows("Your game has ended."));
            Assert.False(Session.Manager.IsListening);
            Assert.Null(NetworkPlayer.Local);
            Click("Settings");
            Click("Back");
            // The ended message is cleared once the player has left the title view and come back.
            Assert.False(Shows("Your game has ended."));
        }

        [Fact]
        public void AnUnknownJoinCodeIsCleanedThenNotFound()
        {
            Start();
            Click("Join game");
            // "abcd-12" is uppercased and the dash dropped, giving "ABCD12".
            Type("Title join code", "abcd-12");
            Click("Join game");
            Assert.Equal("ABCD12", Session.CodeInput);
            Until(() => Shows("That code wasn’t found. Check it with your host, or ask them to start a new game."));
            Assert.True(Shows("Host game"));
            Assert.False(Session.Manager.IsListening);
        }

        [Fact]
        public void CancelWhileConnectingEndsOnConnectionCancelled()
        {
            Start();
            Click("Host game");
            Click("Create game");
            // Cancel is pressed while the connection is still being made.
            Click("Cancel");
            Until(() => Shows("Connection cancelled."));
            Assert.False(Session.InGame);
            Assert.False(Session.Manager.IsListening);
        }

        [Fact]
        public void AnAccountNoticeBlocksInputUntilContinueAndIsNotShownAgain()
        {
            Start();
            AuthenticationService.Notices.Add(new Notification { CaseId = "C-1", Message = "Your account was reviewed.", CreatedAt = "2026-12-01T00:00:00Z" });
            HostGame();
            Assert.True(Shows("Account notification"));
            Assert.True(MultiplayerSession.InputBlocked);
            Click("Continue");
            Assert.False(Shows("Account notification"));
            // The notice's CreatedAt value is stored as the read marker.
            Assert.Equal("2026-12-01T00:00:00Z", PlayerPrefs.GetString("multiplayer.notices.read"));
            Host.Stop();
            Start();
            AuthenticationService.Notices.Add(new Notification { CaseId = "C-1", Message = "Your account was reviewed.", CreatedAt = "2026-12-01T00:00:00Z" });
            HostGame();
            // After a restart the same notice is not shown again, because its timestamp is already
            // recorded.
            Assert.False(Shows("Account notification"));
        }
    }
}
