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
        protected static void HostGame(string name = "Ann", bool admin = false)
        {
            Click("Host game");
            if (admin) Click("Admin mode: off");
            Type("Title player name", name);
            Click("Create game");
            Until(() => MultiplayerSession.Instance.InGame);
            Host.Frame();
        }

        protected void StartInGame()
        {
            Start();
            HostGame();
            Click("Back to game");
        }

        protected static int Cash => WorldSync.Instance.SharedCash;
        protected static readonly Vector3 WarehouseRack = new(0, 1, -50.5f);
        protected static CarMechanic.CarMechanicArrivalVehicle Customer => WorldSync.Instance.Arrival;

        // The scene's player turns 0.12 degrees per point of mouse movement at sensitivity 1.
        const float DegreesPerPoint = .12f;
        protected static NetworkPlayer Me => NetworkPlayer.Local;

        // Moves the mouse so the local player's eye looks straight at the target.
        protected static void Face(Vector3 target)
        {
            var direction = target - Me.EyePosition;
            float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
            float scale = DegreesPerPoint * Player.DevolutionFirstPersonController.SensitivityMultiplier;
            Host.MoveMouse(Mathf.DeltaAngle(Me.transform.eulerAngles.y, yaw) / scale, (Me.Movement.LookPitch - pitch) / scale);
        }

        // Sprints straight toward a point and stops the given distance short of it.
        protected static void SprintTo(Vector3 point, float stopShort)
        {
            var flat = new Vector3(point.x, Me.EyePosition.y, point.z);
            Face(flat);
            float distance = Vector3.Distance(new Vector3(Me.transform.position.x, 0, Me.transform.position.z), new Vector3(point.x, 0, point.z)) - stopShort;
            Host.Press("leftShift");
            Host.Hold("w", distance / 5.4f);
            Host.Release("leftShift");
            Host.Frames(5);
        }

        // Sprints through the waypoints in turn.
        protected static void Walk(params Vector3[] points)
        {
            foreach (var point in points) SprintTo(point, 0);
        }

        // Out of the store past the parked customer car, and along the warehouse rack to the given x.
        protected static void GoToWarehouse(float x) => Walk(new Vector3(0, 0, -12), new Vector3(x, 0, -49.2f));
        // Back into the store and up to the drive-through window, clear of the parked car.
        protected static void GoToWindow() => Walk(new Vector3(0, 0, -12), new Vector3(0, 0, -4.3f), new Vector3(-3.1f, 0, -4.4f));

        protected static WorldSync.Item Buy(Player.ProductKind kind)
        {
            var item = Stock(kind, true);
            GoToWarehouse(item.Object.transform.position.x);
            TakeWithE(item);
            return item;
        }

        // Selects the slot that holds the item, faces the driver at the window and presses E.
        protected static void Give(WorldSync.Item item)
        {
            int slot = Enumerable.Range(0, 6).First(s => WorldSync.Instance.InventoryItem(Me.OwnerClientId, s) == item);
            Tap((slot + 1).ToString());
            Face(WorldSync.Instance.Arrival.DriverPosition);
            Tap("e");
        }

        // The tutorial as a new player plays it: buy a tomato and water, serve the first customer, restock both, return.
        protected static void FinishTutorial()
        {
            var tomato = Buy(Player.ProductKind.Tomato);
            var water = Buy(Player.ProductKind.WaterBottle);
            GoToWindow();
            Give(tomato);
            Give(water);
            var car = WorldSync.Instance.Arrival;
            Until(() => car.HasRejoinedHighway);
            Buy(Player.ProductKind.Tomato);
            Buy(Player.ProductKind.WaterBottle);
            Walk(new Vector3(0, 0, -12), new Vector3(0, 0, -2));
            Until(() => !WorldSync.Instance.Tutorial.Active, 2f);
        }

        protected static WorldSync.Item Stock(Player.ProductKind kind, bool forSale) =>
            WorldSync.Instance.Items.First(i => i.Object.Kind == kind && i.Object.RequiresPurchase == forSale && i.Paid != forSale && i.Owner == WorldSync.Nobody && i.WeaponSource < 0 && i.RouletteSlot < 0);

        // Looks at an item and presses E, then waits out the 0.08 s interaction cooldown.
        protected static void TakeWithE(WorldSync.Item item)
        {
            Face(Player.StoreShelves.VisualBounds(item.Object).center);
            Tap("e");
        }

        protected static void Tap(string key)
        {
            Host.Tap(key);
            Host.Run(.1f);
        }

        protected static string[] Texts => Host.Screen.Where(c => c.Kind != "Texture").Select(c => c.Text).ToArray();
        protected static string Screen => string.Concat(Texts);
        protected static bool Shows(string text) => Texts.Contains(text);

        protected static void Click(string text) => Assert.True(Host.Click(text), $"no enabled button '{text}' on screen: {string.Join(" | ", Texts)}");
        protected static void Type(string control, string text) => Assert.True(Host.Type(control, text), $"no text field '{control}'");
        protected static void Until(Func<bool> condition, float seconds = 30f) => Assert.True(Host.RunUntil(condition, seconds), $"timed out; screen: {string.Join(" | ", Texts)}");
    }
}
