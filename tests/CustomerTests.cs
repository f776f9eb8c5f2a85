/*
 * Checks the customer flow of a hosted game: highway traffic, the tutorial customer, wrong items,
 * later orders and payment, and customers who run out of patience. Tests read shared state through
 * WorldSync.Instance, which World and Traffic wrap, and act only as a player would through the
 * inherited Game helpers. StartWithALaterCustomerAtTheWindow is the common setup: it plays the
 * tutorial through and returns a customer whose patience timer is running.
 */
using System.Linq;
using Devolution.CarMechanic;
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class CustomerTests : Game
    {
        static WorldSync World => WorldSync.Instance;
        static HighwayTraffic Traffic => World.Traffic;

        // Plays the tutorial through, then waits for the next customer to park and start its patience.
        CarMechanicArrivalVehicle StartWithALaterCustomerAtTheWindow()
        {
            StartInGame();
            FinishTutorial();
            // PatienceEndsAt > 0 marks a started patience timer, so the tests that follow can time
            // from it.
            Until(() => Customer != null && Customer.IsAtWindow && Customer.Order.PatienceEndsAt > 0, 60);
            return Customer;
        }

        /// <summary>
        /// Snapshots each car's z in Cars order, so the result is indexed by a car's place in that
        /// list.
        /// </summary>
        static float[] Positions(HighwayTraffic traffic) => traffic.Cars.Select(c => c.Transform.position.z).ToArray();

        [Fact]
        public void TrafficDrivesFiveLanesBehindTheTitleAndThreeOnDayOneWhereCarsBrakeForTheCarAhead()
        {
            Start();
            var title = Object.FindAnyObjectByType<HighwayTraffic>();
            Assert.Equal(5, title.LaneCount);
            var before = Positions(title);
            Host.Run(1);
            // Only lane 4 on the title screen is required to move within one second; the snapshot
            // is indexed by c.Id, which relies on Id matching the car's place in Cars.
            Assert.All(title.Cars.Where(c => c.Active && c.Lane == 4), c => Assert.NotEqual(before[c.Id], c.Transform.position.z));

            HostGame();
            Assert.Equal(3, Traffic.LaneCount);
            // Day one drives three lanes, so every car in lane 3 or above must stay inactive.
            Assert.All(Traffic.Cars.Where(c => c.Lane >= 3), c => Assert.False(c.Active));
            // A car catching up with a slower one in its lane brakes and keeps its distance instead of running into it.
            HighwayTraffic.Car follower = null, leader = null;
            // Multiplying the gap by the follower's Direction makes it positive only when the
            // other car is ahead in the travel direction. A braking car above speed 1 with a
            // same-lane car 0 to 15 m ahead counts as catching up, and the assignments inside the
            // lambda keep both cars for the checks below.
            Until(() => (follower = Traffic.Cars.FirstOrDefault(c => c.Active && c.Braking && c.Speed > 1 &&
                (leader = Traffic.Cars.FirstOrDefault(o => o.Active && o != c && o.Lane == c.Lane && (o.Transform.position.z - c.Transform.position.z) * c.Direction is > 0 and < 15)) != null)) != null, 120);
            Host.Run(2);
            Assert.True(follower.Speed <= follower.CruiseSpeed);
            // Two seconds later the follower must hold at or below cruise speed and stay more than
            // 4.4 m back.
            Assert.True((leader.Transform.position.z - follower.Transform.position.z) * follower.Direction > 4.4f);
        }

        [Fact]
        public void TheTutorialCustomerIsServedThenTheCrewRestocksAndReturnsAndTheDayStarts()
        {
            StartInGame();
            Assert.True(Customer.IsAtWindow);
            Assert.Equal((ProductKind.Tomato, ProductKind.WaterBottle, ProductKind.None), (Customer.Order.FirstItem, Customer.Order.SecondItem, Customer.Order.ThirdItem));
            Assert.True(Shows("Serve the customer food or products"));
            var tomato = Buy(ProductKind.Tomato);
            // Cash starts at 20 and the tomato and the water cost 2 each: 20 to 18 to 16.
            Assert.Equal(18, World.SharedCash);
            var water = Buy(ProductKind.WaterBottle);
            Assert.Equal(16, World.SharedCash);
            GoToWindow();
            Give(tomato);
            Assert.True(Customer.Order.HasFirstItem);
            Give(water);
            // Serving both pays 15: 16 + 15 = 31.
            Assert.Equal(31, World.SharedCash);
            Assert.True(Shows("+$15"));
            Assert.True(Shows("Go to the Warehouse to restock items."));
            Assert.Contains(Texts, t => t.StartsWith("WAREHOUSE  ") && t.EndsWith(" m"));
            var car = Customer;
            Until(() => car.HasRejoinedHighway);
            Buy(ProductKind.Tomato);
            Assert.True(Shows("Buy a tomato and water"));
            Buy(ProductKind.WaterBottle);
            // Restocking both costs another 4: 31 - 4 = 27.
            Assert.Equal(27, World.SharedCash);
            Assert.True(Shows("Objective: Go back to the store"));
            Assert.Contains(Texts, t => t.StartsWith("STORE  ") && t.EndsWith(" m"));
            Assert.False(car.gameObject.activeSelf && car.IsAtWindow);
            // Walking back in to z = -2 must end the tutorial and stamp a non-zero day start.
            Walk(new Vector3(0, 0, -12), new Vector3(0, 0, -2));
            Assert.False(World.Tutorial.Active);
            double started = World.Day.StartedAt;
            Assert.True(started > 0);
            Until(() => Customer != null && Customer.IsAtWindow, 60);
        }

        [Fact]
        public void AWrongItemOrEmptyHandsAtTheWindowPayNothing()
        {
            StartInGame();
            var milk = Stock(ProductKind.Milk, false);
            SprintTo(milk.Object.transform.position, 1.6f);
            TakeWithE(milk);
            // Stands at the window spot GoToWindow also uses, x = -3.1, z = -4.4.
            Walk(new Vector3(-3.1f, 0, -4.4f));
            Give(milk);
            Assert.True(Shows(CustomerOrder.WrongItemText));
            // Slot 2 is empty, so E now gives nothing and shows the pickup hint; cash stays at its
            // starting 20.
            Tap("2");
            Tap("e");
            Assert.True(Shows("Pick up an item, then press E to give it to the customer."));
            Assert.Equal(20, World.SharedCash);
            Assert.False(Customer.Order.HasFirstItem || Customer.Order.HasSecondItem);
        }

        [Fact]
        public void ALaterCustomerOrdersOneToThreeProductsAndPaysForThemThenMergesBackOntoTheHighway()
        {
            var car = StartWithALaterCustomerAtTheWindow();
            var order = car.Order;
            var kinds = new[] { order.FirstItem, order.SecondItem, order.ThirdItem }.Where(k => k != ProductKind.None).ToArray();
            Assert.Equal(order.ItemCount, kinds.Length);
            // The payout range depends on the item count: 1 item 12 to 15, 2 items 15 to 20, 3
            // items 20 to 30.
            Assert.InRange(order.Payout, kinds.Length == 1 ? 12 : kinds.Length == 2 ? 15 : 20, kinds.Length == 1 ? 15 : kinds.Length == 2 ? 20 : 30);
            // Precision 0 rounds both values, so the remaining patience must match the duration to
            // the nearest second.
            Assert.Equal(CustomerOrder.PatienceDuration, order.PatienceEndsAt - Time.timeAsDouble, 0);
            // The tomato and water restocked in the tutorial are still in hand; the rest comes from the warehouse.
            var held = Enumerable.Range(0, 6).Select(s => World.InventoryItem(Me.OwnerClientId, s)).Where(i => i != null).ToList();
            // Items already held are reused by kind, and Buy is called only for kinds not in hand.
            var items = kinds.Select(k => held.FirstOrDefault(i => i.Object.Kind == k) ?? Buy(k)).ToArray();
            GoToWindow();
            // Cash is read just before giving, so the rise must be exactly the payout.
            int cash = World.SharedCash;
            foreach (var item in items) Give(item);
            Assert.True(order.Complete);
            Assert.Equal(cash + order.Payout, World.SharedCash);
            Assert.True(Shows($"+${order.Payout}"));
            Assert.True(car.IsDeparting);
            Until(() => car.HasRejoinedHighway);
        }

        [Fact]
        public void ACustomerOutOfPatienceLeavesUnpaidAndTheNextInLineMovesUpToTheWindow()
        {
            var first = StartWithALaterCustomerAtTheWindow();
            int cash = World.SharedCash;
            Until(() => first.Order.OutOfPatience, 61);
            Assert.True(first.IsDeparting);
            // Nothing was given, so cash must be unchanged after the customer gives up.
            Assert.Equal(cash, World.SharedCash);
            Until(() => Customer != first && Customer.IsAtWindow, 30);
            // The car that moves up must be the very next visit, one VisitIndex later.
            Assert.Equal(first.VisitIndex + 1, Customer.VisitIndex);
        }
    }
}
