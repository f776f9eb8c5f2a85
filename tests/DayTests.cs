/*
 * Checks the shop day from opening to the quota collector: the clock, paying or failing the quota,
 * travel to the next world, the endings and admin mode. Day reads ShopDay from the shared world,
 * WallClock collects the texts of the wall clock's child meshes in hierarchy order, and Disabled
 * finds a control that is shown but not enabled. The ending tests host in admin mode, use
 * FinishDay to skip ahead to the collector, and use BackToTitle to wait out the ending.
 */
using System.Linq;
using Devolution.Multiplayer;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    // The day clock, the quota collector at closing, travel to the next world, the endings and admin mode.
    public class DayTests : Game
    {
        static ShopDay Day => WorldSync.Instance.Day;
        static string[] WallClock => Object.FindAnyObjectByType<ShopWallClock>().GetComponentsInChildren<TextMesh>().Select(t => t.text).ToArray();
        static bool Disabled(string text) => Host.Screen.Any(c => c.Text == text && !c.Enabled);

        [Fact]
        public void DayOneClosesAtOnePmAndTheCollectorsQuotaIsBeyondTheCash()
        {
            StartInGame();
            FinishTutorial();
            Assert.Equal("08:00 AM", Day.ClockText);
            Assert.Equal(new[] { "AM", "DAY 01  /  8 AM - 1 PM", "QUOTA  $50" }, WallClock);
            // Day one runs from 8 AM to 1 PM, five game hours in 187.5 s, so one game hour lasts
            // 37.5 s.
            Until(() => Day.ShowDayEnd, 190f);
            Assert.Equal(187.5, Day.ElapsedSeconds, 1);
            Assert.Equal("01:00 PM", Day.ClockText);
            Assert.Equal(new[] { "PM", "DAY 01  /  CLOSED", "QUOTA  $50" }, WallClock);
            Until(() => Shows("BIG BROTHER"), 12f);
            Assert.True(Shows("“Your quota. $50. In full.”"));
            // Cash is below the $50 quota, so paying is offered only as a disabled Not enough
            // money button, and clicking it must fail.
            Assert.True(Cash < 50);
            Assert.True(Disabled("Not enough money"));
            Assert.False(Host.Click("Not enough money"));
            Assert.True(Shows("End game"));
        }

        [Fact]
        public void PayingTheQuotaOpensDayTwoInTheForest()
        {
            StartInGame();
            FinishTutorial();
            // Adding 50 before closing covers the quota whatever the tutorial earned, so the 50 is
            // deducted exactly.
            Assert.True(WorldSync.Instance.TryAddCash(50));
            int cash = Cash;
            Until(() => Day.CollectorReady, 200f);
            Click("Pay quota  ·  $50");
            Assert.Equal(cash - 50, Cash);
            Until(() => Shows("DAY 2"), 5f);
            // Map index 1 must be the Forest: its map object exists and the City's is gone.
            Assert.Equal(1, WorldSync.Instance.CurrentMap);
            Assert.NotNull(GameObject.Find("Forest Map"));
            Assert.Null(GameObject.Find("City Map"));
            Assert.Equal("08:00 AM", Day.ClockText);
            // Day two runs from 8 AM to 3 PM with a $60 quota.
            Assert.Equal(new[] { "AM", "DAY 02  /  8 AM - 3 PM", "QUOTA  $60" }, WallClock);
            Assert.Equal(0f, Vector3.Distance(Me.transform.position, MultiplayerSession.Instance.StoreSpawnPosition), 1);
        }

        [Fact]
        public void AdminModeChosenOnTheHostPageGivesUnlimitedMoneyTeleportsSwitchesWorldsAndFinishesTheDay()
        {
            Start();
            Click("Host game");
            // The toggle reads off until it is clicked; a frame later it must read on.
            Click("Admin mode: off");
            Host.Frame();
            Assert.True(Shows("Admin mode: on"));
            Type("Title player name", "Ann");
            Click("Create game");
            Until(() => MultiplayerSession.Instance.InGame);
            Host.Frame();
            Assert.True(Shows("ADMIN MODE  /  UNLIMITED MONEY"));
            Assert.True(Disabled("City"));
            Click("Warehouse");
            Host.Frame();
            Assert.True(Shows("$ Unlimited"));
            // The Warehouse button must teleport the player into z from -53 to -44, around the
            // rack at z = -50.5.
            Assert.InRange(Me.transform.position.z, -53f, -44f);
            Tap("escape");
            Click("Forest");
            Assert.Equal(1, WorldSync.Instance.CurrentMap);
            // Switching worlds lands the player at the store spawn, within rounding to one
            // decimal.
            Assert.Equal(0f, Vector3.Distance(Me.transform.position, MultiplayerSession.Instance.StoreSpawnPosition), 1);
            Tap("escape");
            Assert.True(Shows("YOUR SESSION  /  FOREST WORLD"));
            Click("Finish Day");
            Assert.Equal(ShopDay.DayPhase.QuotaDue, Day.Phase);
        }

        // Closes the day from the admin menu and waits for the collector's offer.
        static void FinishDay()
        {
            Click("Finish Day");
            Until(() => Day.CollectorReady, 12f);
        }

        static void BackToTitle() => Until(() => Shows("Your game has ended."), 25f);

        [Fact]
        public void EndGameExecutesTheCrewAndReturnsToTheTitle()
        {
            Start();
            HostGame(admin: true);
            FinishDay();
            Click("End game");
            // Exactly one shot of the collector's cutscene must have played within 2 s of choosing
            // End game.
            Until(() => Object.FindAnyObjectByType<QuotaCollectorCutscene>().ShotsPlayed == 1, 2f);
            BackToTitle();
        }

        [Fact]
        public void PayingEveryQuotaTravelsThroughForestAndDinoToTheEndAndTheCredits()
        {
            Start();
            HostGame(admin: true);
            // Each pass closes the day, pays that day's quota ($50, then $60) and checks that the
            // session menu names the next world.
            foreach (var (quota, world) in new[] { (50, "FOREST"), (60, "DINO") })
            {
                FinishDay();
                Click($"Pay quota  ·  ${quota}");
                Until(() => Day.IsOpen, 4f);
                Tap("escape");
                Assert.True(Shows($"YOUR SESSION  /  {world} WORLD"));
            }
            FinishDay();
            // The third quota, $70, leads to the ending and the credits.
            Click("Pay quota  ·  $70");
            Until(() => Shows("The End"), 5f);
            Until(() => Shows("Big Brother betrayed you"), 5f);
            Until(() => Shows("DEVOLUTION"), 6f);
            BackToTitle();
        }

        [Fact]
        public void BetrayingBigBrotherOnTheFinalDayDropsHisRagdollBeforeTheEnd()
        {
            Start();
            HostGame(admin: true);
            // Jumps straight to Dino so the day closed next is the final one, where Betray Big
            // Brother is offered.
            Click("Dino");
            Tap("escape");
            FinishDay();
            Click("Betray Big Brother");
            var cutscene = Object.FindAnyObjectByType<QuotaCollectorCutscene>();
            Until(() => cutscene.RagdollBodies > 0, 5f);
            float pelvis = cutscene.RagdollPelvis.y;
            Host.Run(1.5f);
            // The pelvis must fall more than 0.3 m within 1.5 s after the ragdoll bodies appear.
            Assert.True(cutscene.RagdollPelvis.y < pelvis - .3f);
            Until(() => Shows("The End"), 5f);
            Until(() => Shows("DEVOLUTION"), 6f);
            BackToTitle();
        }
    }
}
