/*
 * Tests combat end to end through Host input and the game's helpers: pistol and SMG shots at
 * highway cars, punching, taking damage with regeneration and respawn, and being run over by
 * traffic. Each test starts in game, moves the player, presses keys or buttons through Host, and
 * then asserts on the player, the traffic cars, the on-screen text and objects found by name. Cars
 * come from WorldSync's traffic list. Oncoming picks a lane-0 car at a set lead, and Track aims
 * where that car will be when the shot goes. The waits in Until and Host.Run are in game seconds,
 * and the timing asserts depend on them.
 */
using System.Linq;
using Devolution.CarMechanic;
using Devolution.Combat;
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class CombatTests : Game
    {
        /// <summary>
        /// Standing point beside the road at x 11.5; the traffic test walks on from here to x 14 at
        /// the same z to step in front of lane-0 cars.
        /// </summary>
        static readonly Vector3 Roadside = new(11.5f, 0, -45);
        static HighwayTraffic.Car[] Cars => WorldSync.Instance.Traffic.Cars;
        /// <summary>
        /// Looks up the hit anchor by child name, so if the car has no child of that name, Find
        /// gives null and reading position throws.
        /// </summary>
        static Vector3 Driver(HighwayTraffic.Car car) => car.Transform.Find("Driver damage anchor").position;

        // Starts in game and buys the weapons at the warehouse rack with added cash.
        void StartArmed(params ProductKind[] weapons)
        {
            StartInGame();
            SprintTo(WarehouseRack, 2f);
            // The assert makes a refused cash grant fail here rather than later as a failed
            // purchase.
            Assert.True(WorldSync.Instance.TryAddCash(150));
            foreach (var weapon in weapons) TakeWithE(Stock(weapon, true));
        }

        // Waits until a lane-0 car is coming toward the player from the given distance ahead.
        static HighwayTraffic.Car Oncoming(float distance)
        {
            HighwayTraffic.Car car = null;
            // Takes the first active lane-0 car whose z lead over the player is strictly between
            // distance and distance + 1. For example, Oncoming(12) accepts a car 12.4 m ahead but
            // not one 13.2 m ahead. The assignment inside the lambda keeps the match so it can be
            // returned.
            Until(() => (car = Cars.FirstOrDefault(c => c.Active && c.Lane == 0 && c.Transform.position.z - Me.transform.position.z is var ahead && ahead > distance && ahead < distance + 1)) != null);
            return car;
        }

        // Looks, in the frame the shot goes, where the point on the car will be halfway through that frame's traffic step.
        static void Track(HighwayTraffic.Car car, Vector3 point) => Face(point + car.Transform.forward * car.Speed * .01f);

        /// <summary>
        /// GameObject.Find gives null when no active object has this name, which the NotNull
        /// asserts on the explosion rely on.
        /// </summary>
        static GameObject Explosion => GameObject.Find("Low-poly traffic explosion (local)");
        /// <summary>
        /// True when any AudioSource is playing a clip with exactly this name; sources without a
        /// clip are skipped.
        /// </summary>
        static bool Playing(string clip) => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Any(s => s.clip != null && s.clip.name == clip && s.isPlaying);

        [Fact]
        public void APistolShotHitsAHighwayDriverForEightAndOneAtTheHullDoesNoDamage()
        {
            StartArmed(ProductKind.Pistol);
            Assert.True(Shows("AMMO  ∞\nLMB to fire   •   Q drop   •   F punch"));
            SprintTo(Roadside, 0);
            var car = Oncoming(12);
            // The button goes down before aiming and comes up after, so the shot uses the look
            // that Track sets. A point 0.65 m above the car's origin is expected to hit the hull
            // rather than the driver.
            Host.Press("leftButton");
            Track(car, car.Transform.position + Vector3.up * .65f);
            Host.Release("leftButton");
            // A hull hit leaves the occupant at 100, counts no hit and shows no "8" damage number.
            Assert.StartsWith("Bullet hull", Me.LastShotSurface);
            Assert.Equal(100, car.Occupant.Health);
            Assert.Equal(0, ShotPresentation.TotalHits);
            Assert.False(Shows("8"));

            // After the pistol's 0.25 s, the same car's driver.
            Host.Run(.3f);
            Host.Press("leftButton");
            Track(car, Driver(car));
            Host.Release("leftButton");
            // One 8-point hit takes the driver from 100 to 92, and the HUD shows "8" one frame
            // later.
            Assert.Equal(92, car.Occupant.Health);
            var flash = GameObject.Find("Muzzle flash");
            Assert.Equal(3f, flash.GetComponent<Light>().intensity);
            // The tracer's far end lies past x 14, across the road from the player at x 11.5.
            Assert.True(flash.GetComponent<LineRenderer>().bounds.max.x > 14);
            Assert.True(Playing("Gunshot"));
            Host.Frame();
            Assert.True(Shows("8"));
        }

        [Fact]
        public void TheSmgFiresWhileTheButtonIsHeldAndThePistolOncePerClick()
        {
            StartArmed(ProductKind.Pistol, ProductKind.SMG);
            Host.Hold("leftButton", 1f);
            // One second of holding the button with the pistol gives a single shot.
            Assert.Equal(1, Me.ShotsFired);
            // Key 2 selects the second weapon bought, the SMG, whose HUD hint says to hold the
            // button.
            Tap("2");
            Assert.True(Shows("AMMO  ∞\nHold LMB to fire   •   Q drop   •   F punch"));
            Host.Hold("leftButton", 1f);
            // The range of 10 to 12 shots allows for where frame boundaries fall at the start and
            // end of the one-second hold.
            Assert.InRange(Me.ShotsFired, 10, 12);
        }

        [Fact]
        public void FPunchesFromAnEmptySlotWithItsSoundAndKnocksDownButNotWithSixItemsHeld()
        {
            StartInGame();
            SprintTo(WarehouseRack, 2f);
            TakeWithE(Stock(ProductKind.Tomato, true));
            // The rack's front, within the 2 m a punch reaches.
            Face(new Vector3(0, .5f, -50));
            // The selected slot becoming 1 shows that F moved to an empty slot to punch, leaving
            // the tomato's slot.
            Host.Tap("f");
            Assert.Equal(1, Me.SelectedInventorySlot.Value);
            Assert.True(Me.IsPunching);
            Assert.True(Playing("Punch"));

            // Another player's punch: 3 damage and a 1 s knockdown, then up again where the player lay.
            var spot = Me.transform.position;
            // Applies another player's punch to the local player along its own look direction.
            Assert.True(Me.TakePunchDamage(Me.LookDirection));
            Assert.Equal(97, Me.Health.Value);
            Assert.True(Me.KnockedDown.Value);
            // The player is up within 2 s of a 1 s knockdown, near where they fell, and getting up
            // restores no health.
            Until(() => !Me.KnockedDown.Value, 2);
            Assert.True(Vector3.Distance(spot, Me.transform.position) < 1);
            Assert.Equal(97, Me.Health.Value);

            // The tomato plus these five items make six held with no empty slot, so F is refused
            // with the message.
            Assert.True(WorldSync.Instance.TryAddCash(50));
            foreach (var kind in new[] { ProductKind.Tomato, ProductKind.WaterBottle, ProductKind.WaterBottle, ProductKind.Bread, ProductKind.Pistol })
                TakeWithE(Stock(kind, true));
            Tap("f");
            Assert.True(Shows("You need an empty inventory slot to punch."));
        }

        [Fact]
        public void DamageShowsTheVignetteRegeneratesAfterFiveSecondsAndALethalHitRespawnsAtTheSpawn()
        {
            StartInGame();
            var milk = Stock(ProductKind.Milk, false);
            SprintTo(milk.Object.transform.position, 1.6f);
            TakeWithE(milk);
            var overlay = Me.GetComponent<PlayerDamageOverlay>();
            // WeaponCombat.Damage takes 100 to 92, and the change is read after the next frame.
            Assert.True(Me.TakeCombatDamage(WeaponCombat.Damage, Me.LookDirection));
            Host.Frame();
            Assert.Equal(92, Me.Health.Value);
            Assert.Contains(Host.Screen, c => c.Kind == "Texture" && c.Text == "Player damage vignette");
            Assert.True(overlay.Intensity > 0);
            // Health holds at 92 through 4.9 s while the vignette fades to about 0.08. By 5.5 s
            // regeneration has reached 96 to 98, and it reaches 100 within another second.
            Host.Run(4.9f);
            Assert.Equal(92, Me.Health.Value);
            Assert.Equal(.08f, overlay.Intensity, 2);
            Host.Run(.6f);
            Assert.InRange(Me.Health.Value, 96, 98);
            Until(() => Me.Health.Value == 100, 1);

            // Damage equal to MaximumHealth is lethal from full health: the player goes down, the
            // milk's owner becomes Nobody, and the traffic-crash effect becomes active with
            // bodies.
            Assert.True(Me.TakeCombatDamage(WeaponCombat.MaximumHealth, Me.LookDirection));
            Host.Frame();
            Assert.True(Me.KnockedDown.Value);
            Assert.Equal(WorldSync.Nobody, milk.Owner);
            Assert.True(Me.Movement.TrafficCrash.Active && Me.Movement.TrafficCrash.BodyCount > 0);
            Until(() => !Me.KnockedDown.Value, 5);
            // The player must respawn within 1 cm of the store spawn with full health.
            Assert.True(Vector3.Distance(MultiplayerSession.Instance.StoreSpawnPosition, Me.transform.position) < .01f);
            Assert.Equal(100, Me.Health.Value);
        }

        [Fact]
        public void AHighwayCarKnocksThePlayerDownOnceWithAFlyingWreckAndRespawnsAtTheSpawnAfter4Point5Seconds()
        {
            StartInGame();
            SprintTo(Roadside, 0);
            // Steps into lane 0 when the next two oncoming cars are under 40 m apart, so the second comes by while the player is down.
            HighwayTraffic.Car Next(int n) => Cars.Where(c => c.Active && c.Lane == 0 && c.Transform.position.z > Me.transform.position.z).OrderBy(c => c.Transform.position.z).ElementAtOrDefault(n);
            // Waits up to 60 s for the nearest car to be over 20 m ahead with the next under 40 m
            // behind it. For example, cars at 25 m and 60 m qualify, since 60 − 25 = 35.
            Until(() => Next(0) is { } a && a.Transform.position.z - Me.transform.position.z > 20 && Next(1) is { } b && b.Transform.position.z - a.Transform.position.z < 40, 60);
            var second = Next(1);
            // Steps across to x 14 at the same z, into lane 0.
            SprintTo(new Vector3(14, 0, Me.transform.position.z), 0);
            Until(() => Me.KnockedDown.Value, 5);
            float hitAt = Time.time;
            var crash = Me.Crash.Value;
            // The car that hit, found by the crash's CarId, is taken off the road.
            Assert.False(Cars[crash.CarId].Active);
            Host.Run(.3f);
            var wreck = GameObject.Find("Local blackened flying car");
            Assert.True(wreck.transform.position.y > 1);
            Assert.NotNull(Explosion);
            Assert.True(Playing("Cartoon boom and launch"));

            // The second car passes 3 m beyond the downed player and stays active, and the crash
            // sequence stays the same, so a downed player is not hit twice.
            Until(() => second.Transform.position.z < Me.transform.position.z - 3, 4);
            Assert.True(second.Active);
            Assert.Equal(crash.Sequence, Me.Crash.Value.Sequence);
            Until(() => !Me.KnockedDown.Value, 5);
            // The player gets up 4.5 s after the hit, give or take 0.1 s.
            Assert.InRange(Time.time - hitAt, 4.4f, 4.6f);
            Assert.True(Vector3.Distance(MultiplayerSession.Instance.StoreSpawnPosition, Me.transform.position) < .01f);
            Assert.Equal(100, Me.Health.Value);
        }

        [Fact]
        public void ADriverKilledWith13HitsBlowsUpTheCarAndKnocksDownThePlayerWithin6Metres()
        {
            StartArmed(ProductKind.SMG);
            SprintTo(Roadside, 0);
            // The SMG's 13 shots take a little over 1.2 s: starting then, the car dies just short of the player.
            var car = Oncoming(30);
            // Firing starts once the car's lead is under 1.25 s of its travel plus 2 m. At 20 m/s
            // that is 27 m.
            Until(() => car.Transform.position.z - Me.transform.position.z < car.Speed * 1.25f + 2);
            Host.Press("leftButton");
            // Re-aims at the driver each frame until the kill deactivates the car, with a cap of
            // 180 frames.
            for (int frame = 0; car.Active && frame < 180; frame++) Track(car, Driver(car));
            Host.Release("leftButton");
            Assert.Equal(0, car.Occupant.Health);
            // Thirteen hits of 8 take 100 to 0: twelve leave 4, and the thirteenth kills.
            Assert.Equal(13, ShotPresentation.TotalHits);
            Assert.False(car.Transform.gameObject.activeSelf);
            Assert.NotNull(Explosion);
            // The wreck stops under 6 m from the player, and the player is knocked down.
            Assert.True(Vector3.Distance(Me.transform.position, car.Transform.position) < 6);
            Assert.True(Me.KnockedDown.Value);
        }
    }
}
