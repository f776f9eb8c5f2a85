/*
 * Drives hosted sessions to check what each customer kind does when its patience runs out or its
 * driver is shot, and the door bell, car and ambience sounds. Most tests host in admin mode
 * through HostAsAdmin, which waits for the first customer to park at the window. They then use
 * Travel to jump through the session menu to the world whose customer they need. The player acts
 * only through simulated keys and mouse: Shoot aims with Face, and Until polls game state within a
 * time bound, so each step waits for the game instead of forcing it.
 */
using System.Linq;
using Devolution.CarMechanic;
using Devolution.Combat;
using Devolution.Effects;
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class CreatureTests : Game
    {
        // Hosts in admin mode (unlimited money, world travel in the session menu) and waits for the first customer,
        // parked at the window.
        CarMechanicArrivalVehicle HostAsAdmin()
        {
            Start();
            HostGame(admin: true);
            Click("Back to game");
            // Customer is read from the shared world state and is null until the first car spawns,
            // so the null check has to come before IsAtWindow.
            Until(() => Customer != null && Customer.IsAtWindow);
            return Customer;
        }

        // Travels from the session menu (the menu closes, the crew lands at the store spawn); to the Forest again until
        // its customer is the kind asked for, a coin flip each time.
        static void Travel(string world, bool? monkey = null)
        {
            Tap("escape");
            Click(world);
            // The detour through the City brings a fresh Forest customer, and the recursion
            // repeats until IsMonkey matches; a null monkey skips the check and accepts whichever
            // kind arrives.
            if (monkey != null && Customer.IsMonkey != monkey) { Travel("City"); Travel("Forest", monkey); }
        }

        static void Shoot(Vector3 at)
        {
            Face(at);
            Host.Tap("leftButton");
            // A quarter second of simulated time lets the game process the shot before the caller
            // reads health or phase again.
            Host.Run(.25f);
        }

        [Fact]
        public void ACavemanOutOfPatienceTakesTheOrderedStockThroughTheEmployeeDoorAndDrivesOff()
        {
            var caveman = HostAsAdmin();
            var stock = new[] { Buy(ProductKind.Tomato), Buy(ProductKind.WaterBottle) };
            // Walks out and back in through the employee door at x = 3, then drops the purchases
            // in slots 1 and 2 with Q so the ordered stock lies inside the store.
            Walk(new Vector3(0, 0, -12), new Vector3(3, 0, -8), new Vector3(3, 0, 0));
            foreach (var slot in new[] { "1", "2" }) { Tap(slot); Tap("q"); }
            Travel("Forest", monkey: false);
            // The caveman's order is read only after travel and must name the same two kinds that
            // were bought and dropped.
            Assert.Equal((ProductKind.Tomato, ProductKind.WaterBottle), (caveman.Order.FirstItem, caveman.Order.SecondItem));
            Until(() => caveman.Raid.Active, 60);
            Assert.Equal("Frick you.", caveman.Order.Speech);
            // Once the raid comes past z = -5 its x must lie within 0.9 m of x = 3, the line the
            // player walked through the employee door.
            Until(() => caveman.Raid.Position.z > -5);
            Assert.InRange(caveman.Raid.Position.x, 2.1f, 3.9f);
            Until(() => caveman.IsDeparting);
            // Departure alone is not enough: both dropped items must have been consumed by the
            // raid.
            Assert.True(stock.All(item => item.Consumed));
            Assert.True(caveman.Order.Complete);
        }

        [Fact]
        public void AMonkeyOutOfPatiencePunchesThePlayerDownAndGoesBack()
        {
            var monkey = HostAsAdmin();
            Travel("Forest", monkey: true);
            Until(() => monkey.Monkey.Active, 60);
            Until(() => Me.Health.Value == 75);
            Until(() => Me.KnockedDown.Value);
            // The hit count is read before and after departure, so no punch may land once the
            // monkey turns to leave.
            Assert.Equal(4, monkey.Monkey.Hits);
            Until(() => monkey.IsDeparting);
            Assert.Equal(4, monkey.Monkey.Hits);
        }

        [Fact]
        public void ATrexOutOfPatienceChasesAndBitesThePlayerDownThenGoesBack()
        {
            var trex = HostAsAdmin();
            Travel("Dino");
            Assert.Equal(0, trex.DinosaurSpecies);
            GoToWarehouse(0);
            Until(() => trex.Dinosaur.Phase == DinosaurAttack.AttackPhase.Chasing, 45);
            Until(() => trex.Dinosaur.Hits == 1);
            // After the first bite, health must read 55 and the dinosaur must be within 9 m, which
            // shows it chased the player to the warehouse.
            Assert.Equal(55, Me.Health.Value);
            Assert.True(Vector3.Distance(trex.Dinosaur.Position, Me.transform.position) < 9);
            Until(() => Me.KnockedDown.Value);
            Until(() => trex.IsDeparting);
            Assert.Equal(3, trex.Dinosaur.Hits);
        }

        [Fact]
        public void ADinosaurShotDeadPlaysItsDeathBlowsUpItsCarSinksAndTheCarRetires()
        {
            var dinosaur = HostAsAdmin();
            Buy(ProductKind.Pistol);
            Travel("Dino");
            GoToWarehouse(0);
            int shots = 0;
            // shots++ sits after the &&, so the loop only counts shots actually fired: once health
            // is 0 it ends without incrementing, and 40 bounds it. The aim is one unit above the
            // dinosaur's position while its attack is active, otherwise the driver seat.
            while (dinosaur.DriverHealth > 0 && shots++ < 40)
                Shoot(dinosaur.Dinosaur.Active ? dinosaur.Dinosaur.Position + Vector3.up : dinosaur.DriverPosition);
            // Every shot must hit: with species health H and damage D the count equals H / D in
            // integer division, for example H 100 and D 25 gives 4.
            Assert.Equal(DinosaurCatalog.HealthFor(dinosaur.DinosaurSpecies) / WeaponCombat.Damage, shots);
            var motion = dinosaur.Dinosaur.Motion;
            Assert.Equal("Death", motion.Current);
            Assert.True(Object.FindAnyObjectByType<LowPolyTrafficExplosion>().GetComponent<AudioSource>().isPlaying);
            // A further shot at the head after death must leave the phase at Dead.
            Shoot(motion.head.position);
            Assert.Equal(DinosaurAttack.AttackPhase.Dead, dinosaur.Dinosaur.Phase);
            // The body sinks more than 2 units below its local origin before the whole car object
            // deactivates.
            Until(() => motion.animator.transform.localPosition.y < -2);
            Until(() => !dinosaur.gameObject.activeSelf);
        }

        [Fact]
        public void AShotCavemanOrMonkeyDriverLeavesACorpseThatFallsSinksAndGoes()
        {
            var driver = HostAsAdmin();
            Buy(ProductKind.Pistol);
            Travel("Forest");
            GoToWindow();
            while (driver.DriverHealth > 0) Shoot(driver.DriverPosition);
            var corpse = Object.FindAnyObjectByType<FallenCaveman>();
            Assert.Equal(driver.IsMonkey, corpse.IsMonkey);
            // The pelvis height is taken as soon as the corpse is found; by the time sinking
            // starts it must have fallen more than half a metre, and Unity's == null then reports
            // the destroyed object.
            float top = corpse.PelvisPosition.y;
            Until(() => corpse.Sinking);
            Assert.True(corpse.PelvisPosition.y < top - .5f);
            Until(() => corpse == null);
        }

        [Fact]
        public void WalkingThroughTheEmployeeDoorRingsTheBellAndTheOpenFrontDoesNot()
        {
            StartInGame();
            var bell = GameObject.Find("Employee doorbell").GetComponent<AudioSource>();
            // The first walk stays on the open-front line x = 0 and must not ring the bell.
            Walk(new Vector3(0, 0, -8));
            Assert.False(bell.isPlaying);
            // The second walk crosses to x = 3 and goes north through the employee door, which
            // must ring it.
            Walk(new Vector3(3, 0, -8), new Vector3(3, 0, -3));
            Assert.True(bell.isPlaying);
        }

        [Fact]
        public void CarsHumAndHonkAtAPlayerAheadAndEachWorldHasItsAmbience()
        {
            HostAsAdmin();
            var cars = Object.FindObjectsByType<VehicleAudio>();
            var city = GameObject.Find("City ambience").GetComponent<AudioSource>();
            var forest = GameObject.Find("Forest ambience").GetComponent<AudioSource>();
            Host.Run(1);
            // Inactive or disabled cars are excused from the engine check.
            Assert.True(cars.All(car => car.EnginePlaying || !car.isActiveAndEnabled));
            Assert.True(city.isPlaying && city.volume > 0 && !forest.isPlaying);
            // Walking out to x = 14 at z = -8 puts the player ahead of traffic, which must draw a
            // honk within the default 30 s.
            Walk(new Vector3(0, 0, -8), new Vector3(14, 0, -8));
            Until(() => cars.Any(car => car.HonkCount > 0));
            // The honk is checked on the child source named Proximity horn of the first car that
            // honked.
            Assert.True(cars.First(car => car.HonkCount > 0).GetComponentsInChildren<AudioSource>().Single(s => s.name == "Proximity horn").isPlaying);
            Travel("Forest");
            Host.Run(2);
            Assert.True(forest.isPlaying && forest.volume > 0 && !city.isPlaying);
        }
    }
}
