/*
 * Checks the player controls of a hosted game: walking, sprinting, looking, crouching, dancing,
 * and the six-slot inventory for taking, buying, selecting, dropping and shelving items, plus when
 * warehouse stock is visible. Each test starts in game through the inherited helpers and reads
 * results from the local NetworkPlayer and the shared WorldSync item list. Held reads the local
 * player's item in a slot numbered 0 to 5, while the number keys run from 1 to 6.
 */
using System.Linq;
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    public class PlayerTests : Game
    {
        // Starts in game, walks up to the gondola and takes a milk with E.
        WorldSync.Item StartHoldingStoreMilk()
        {
            StartInGame();
            var milk = Stock(ProductKind.Milk, false);
            // Stops 1.6 m short of the milk so TakeWithE faces it from close up.
            SprintTo(milk.Object.transform.position, 1.6f);
            TakeWithE(milk);
            return milk;
        }

        static WorldSync.Item Held(int slot) => WorldSync.Instance.InventoryItem(Me.OwnerClientId, slot);

        [Fact]
        public void WalkSprintAndLookWithThePitchClamped()
        {
            StartInGame();
            var start = Me.transform.position;
            Host.Hold("w", 1f);
            float walked = Me.transform.position.z - start.z;
            // One second of walking must cover 2.9 to 3.5 m along z, with the player kept on the
            // floor at y = 0.
            Assert.InRange(walked, 2.9f, 3.5f);
            Assert.Equal(0f, Me.transform.position.y, 2);
            Host.Press("leftShift");
            Host.Hold("s", 1f);
            Host.Release("leftShift");
            // The sprint backward is measured from where the walk ended, start.z + walked.
            float sprinted = start.z + walked - Me.transform.position.z;
            // A one-second sprint must cover 5 to 5.8 m, around the 5.4 m/s that SprintTo times
            // its holds by.
            Assert.InRange(sprinted, 5f, 5.8f);
            Host.MoveMouse(750, 0);
            // 750 points must turn the yaw to 90 degrees: 750 × 0.12 = 90.
            Assert.Equal(90f, Me.transform.eulerAngles.y, 1);
            Host.MoveMouse(0, -2000);
            // -2000 points would raise the pitch by 240 degrees and 3000 would lower it by 360;
            // each must clamp at plus or minus 85.
            Assert.Equal(85f, Me.Movement.LookPitch, 2);
            Host.MoveMouse(0, 3000);
            Assert.Equal(-85f, Me.Movement.LookPitch, 2);
        }

        [Fact]
        public void CrouchingLowersTheCapsuleAndALowCeilingKeepsThePlayerCrouched()
        {
            StartInGame();
            var capsule = Me.GetComponent<CharacterController>();
            Host.Press("c");
            // Crouch-strafing left for 2.5 s must end between x = -5 and -3, under a low ceiling.
            Host.Hold("a", 2.5f);
            Assert.True(Me.Movement.IsCrouching);
            Assert.True(capsule.height < 1.2f);
            Assert.InRange(Me.transform.position.x, -5f, -3f);
            Host.Release("c");
            Host.Run(1f);
            // Releasing C there must not stand the player up; the capsule stays below 1.2 m.
            Assert.True(Me.Movement.IsCrouching);
            Assert.True(capsule.height < 1.2f);
            Host.Press("c");
            // Strafing back right while crouched leaves the low ceiling, so releasing C afterwards
            // restores the full 1.8 m capsule.
            Host.Hold("d", 2.5f);
            Host.Release("c");
            Host.Run(1f);
            Assert.False(Me.Movement.IsCrouching);
            Assert.Equal(1.8f, capsule.height, 2);
        }

        [Fact]
        public void BStartsADanceThatWalkingOrCrouchingStops()
        {
            StartInGame();
            Host.Tap("b");
            // DanceStartedAt holds a non-negative start time while dancing and a negative value
            // once the dance stops.
            Assert.True(Me.DanceStartedAt.Value >= 0);
            Host.Hold("w", .3f);
            Assert.True(Me.DanceStartedAt.Value < 0);
            Host.Run(1f);
            Host.Tap("b");
            Assert.True(Me.DanceStartedAt.Value >= 0);
            Host.Tap("c");
            Assert.True(Me.DanceStartedAt.Value < 0);
        }

        [Fact]
        public void EPicksStockIntoTheSelectedSlotOrTheLowestFreeOneWhenThatIsTaken()
        {
            StartInGame();
            var milk = Stock(ProductKind.Milk, false);
            SprintTo(milk.Object.transform.position, 1.6f);
            Tap("4");
            // Key 4 selects slot index 3, so the milk goes there.
            TakeWithE(milk);
            Assert.Same(milk, Held(3));
            Assert.Same(milk.Object, Me.Pickup.HeldItem);
            SprintTo(WarehouseRack, 2f);
            var tomato = Stock(ProductKind.Tomato, true);
            TakeWithE(tomato);
            // Slot 3 is still selected but taken, so the bought tomato goes to the lowest free
            // slot, 0.
            Assert.Same(tomato, Held(0));
            Assert.Same(milk, Held(3));
        }

        [Fact]
        public void WithSixItemsHeldEShowsTheInventoryIsFull()
        {
            StartInGame();
            SprintTo(WarehouseRack, 2f);
            // The extra 500 pays for all six purchases, so only the full inventory can refuse the
            // pistol.
            Assert.True(WorldSync.Instance.TryAddCash(500));
            foreach (var kind in new[] { ProductKind.Tomato, ProductKind.Tomato, ProductKind.WaterBottle, ProductKind.WaterBottle, ProductKind.Bread, ProductKind.SMG })
                TakeWithE(Stock(kind, true));
            Assert.All(Enumerable.Range(0, 6), slot => Assert.NotNull(Held(slot)));
            var pistol = Stock(ProductKind.Pistol, true);
            int cash = Cash;
            TakeWithE(pistol);
            Assert.True(Shows("Your inventory is full. Shelve with E or drop with Q first."));
            // A refused take must charge nothing and leave the pistol unowned.
            Assert.Equal(cash, Cash);
            Assert.Equal(WorldSync.Nobody, pistol.Owner);
        }

        [Fact]
        public void BuyingWarehouseStockSpendsTheSharedCashAndAWeaponBuysACopy()
        {
            StartInGame();
            SprintTo(WarehouseRack, 2f);
            var tomato = Stock(ProductKind.Tomato, true);
            TakeWithE(tomato);
            // The tomato costs 2 from the starting 20.
            Assert.Equal(18, Cash);
            Assert.Same(tomato, Held(0));
            Assert.True(tomato.Paid);
            var pistol = Stock(ProductKind.Pistol, true);
            TakeWithE(pistol);
            // With 18 in cash the $50 pistol is refused and slot 1 stays empty.
            Assert.True(Shows("You need $50 to buy Pistol."));
            Assert.Equal(18, Cash);
            Assert.Null(Held(1));
            Assert.True(WorldSync.Instance.TryAddCash(100));
            TakeWithE(pistol);
            // After the pistol is bought: 18 + 100 - 50 = 68.
            Assert.Equal(68, Cash);
            var copy = Held(1);
            // Buying a weapon yields a copy named after its world id, while the rack pistol must
            // stay unowned, unpaid and active.
            Assert.Equal($"Pistol - purchased {WorldSync.Instance.IdOf(copy.Object)}", copy.Object.name);
            Assert.True(copy.Paid);
            Assert.Equal(WorldSync.Nobody, pistol.Owner);
            Assert.False(pistol.Paid);
            Assert.True(pistol.Object.gameObject.activeInHierarchy);
        }

        [Fact]
        public void NumberKeysAndTheWheelSelectASlotAndTheHeldItemFollows()
        {
            var milk = StartHoldingStoreMilk();
            Host.Tap("2");
            var soda = Stock(ProductKind.Soda, false);
            TakeWithE(soda);
            // Slot index 1 was selected before the take, so the soda goes there and is the held
            // item.
            Assert.Equal(1, Me.SelectedInventorySlot.Value);
            Assert.Same(soda.Object, Me.Pickup.HeldItem);
            Host.Scroll(1);
            // Each scroll up lowers the slot index by one: 1 to 0, then it wraps from 0 to 5,
            // which holds nothing.
            Assert.Equal(0, Me.SelectedInventorySlot.Value);
            Assert.Same(milk.Object, Me.Pickup.HeldItem);
            Host.Scroll(1);
            Assert.Equal(5, Me.SelectedInventorySlot.Value);
            Assert.Null(Me.Pickup.HeldItem);
            Host.Scroll(-1);
            Host.Tap("6");
            Host.Tap("1");
            // After scrolling back, key 6 and then key 1 select slot index 0, and the held item
            // follows back to the milk.
            Assert.Equal(0, Me.SelectedInventorySlot.Value);
            Assert.Same(milk.Object, Me.Pickup.HeldItem);
        }

        [Fact]
        public void QDropsTheHeldItemInFrontWhereItFallsAndRestsOnTheGround()
        {
            var milk = StartHoldingStoreMilk();
            // Faces along -z at eye level so the drop goes that way.
            Face(Me.EyePosition + new Vector3(0, 0, -1));
            Tap("q");
            Assert.Null(Held(0));
            Assert.True(milk.Object.gameObject.activeInHierarchy);
            Until(() => milk.Body.IsSleeping(), 5f);
            // Once its body sleeps the milk must rest at about y = 0.1, rounded to one decimal.
            Assert.Equal(.1f, milk.Object.transform.position.y, 1);
            var ahead = milk.Object.transform.position - Me.transform.position;
            // The offset from the player projected on -z must exceed 0.5, so the milk landed in
            // the faced direction.
            Assert.True(Vector3.Dot(ahead, new Vector3(0, 0, -1)) > .5f);
        }

        [Fact]
        public void EStocksTheFacingSideOfAShelfAndAFullSideSaysSo()
        {
            var milk = StartHoldingStoreMilk();
            var gondola = GameObject.Find("Store_EmptyShelves_CenterGondola").GetComponent<Renderer>();
            // Aims at the gondola's +x face at a height of 1.2, so the milk must shelve on that
            // side, beyond the centre x.
            Face(new Vector3(gondola.bounds.max.x, 1.2f, gondola.bounds.center.z));
            Tap("e");
            Assert.Null(Held(0));
            // A non-negative ShelfSlot marks a shelved item, and that slot's shelf must be this
            // gondola.
            Assert.True(milk.ShelfSlot >= 0);
            Assert.True(WorldSync.Instance.Shelves.Slots[milk.ShelfSlot].Shelf == gondola);
            Assert.True(milk.Object.transform.position.x > gondola.bounds.center.x);

            var soda = Stock(ProductKind.Soda, false);
            TakeWithE(soda);
            SprintTo(new Vector3(5.5f, 0, -2), 1.4f);
            // The side faced at x = 5.1, z = -2 is already full, so E refuses and the soda stays
            // in slot 0.
            Face(new Vector3(5.1f, .8f, -2));
            Tap("e");
            Assert.True(Shows("This side of the shelf is full. Try another shelf or the other side."));
            Assert.Same(soda, Held(0));
        }

        [Fact]
        public void WarehouseStockHasPriceTagsAndIsHiddenFartherThan35MetresUntilBought()
        {
            StartInGame();
            var stock = WorldSync.Instance.Items.Where(i => i.Object.RequiresPurchase).ToArray();
            // Tags are found by the object name Price and sorted, so the two lists compare
            // regardless of order.
            var tags = Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Where(t => t.name == "Price").Select(t => t.text).OrderBy(t => t);
            // Weapons carry no tag; every other purchasable item has one reading its buy price.
            Assert.Equal(stock.Where(i => !Combat.WeaponCombat.IsWeapon(i.Object.Kind)).Select(i => "$" + i.Object.BuyPrice).OrderBy(t => t), tags);
            Assert.Contains("$3", tags);
            // From the store all warehouse stock is hidden by forceRenderingOff while store stock
            // is drawn; at the rack all of it is drawn.
            Assert.All(stock, i => Assert.True(i.Object.GetComponent<Renderer>().forceRenderingOff));
            Assert.All(WorldSync.Instance.Items.Where(i => !i.Object.RequiresPurchase), i => Assert.False(i.Object.GetComponent<Renderer>().forceRenderingOff));
            SprintTo(WarehouseRack, 2f);
            Assert.All(stock, i => Assert.False(i.Object.GetComponent<Renderer>().forceRenderingOff));
            var tomato = Stock(ProductKind.Tomato, true);
            TakeWithE(tomato);
            Tap("q");
            SprintTo(new Vector3(0, 0, 0), 1f);
            // The bought tomato was dropped at the rack and stays drawn from the store, while the
            // unbought tomato there is hidden again.
            Assert.False(tomato.Object.GetComponent<Renderer>().forceRenderingOff);
            Assert.True(Stock(ProductKind.Tomato, true).Object.GetComponent<Renderer>().forceRenderingOff);
        }
    }
}
