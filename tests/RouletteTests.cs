/*
 * Drives the store's roulette table through the input helpers inherited from Game. Each test walks
 * to stocked products, picks them up, walks to the table and presses E while facing a named child
 * of the table. It then reads the outcome from WorldSync.Instance's RouletteState, the table's
 * labels and the on-screen text. One test follows a single-item stake through a whole spin and its
 * payout. The other checks the messages for an empty tray, a seventh item and reaching into the
 * tray during a spin.
 */
using Devolution.Multiplayer;
using Devolution.Player;
using StandIn;
using UnityEngine;
using Xunit;

namespace Devolution.Tests
{
    // The roulette table in the store: stakes on the green tray, a bet on RED, BLACK or GREEN, a 7 s spin.
    public class RouletteTests : Game
    {
        /// <summary>
        /// Both properties go back to WorldSync.Instance on every read, so they always reach
        /// whichever instance exists at that moment.
        /// </summary>
        static RouletteTable Table => WorldSync.Instance.Roulette;
        static RouletteState State => WorldSync.Instance.RouletteState;
        static readonly Vector3 AtTable = new(2.4f, 0, 1.6f), AtGondola = new(0, 0, 1.5f), AtWallShelf = new(4.2f, 0, -1.5f);

        // Looks at one of the table's targets (the tray or a colour) and presses E.
        static void EOn(string target)
        {
            // Transform.Find returns null when no child has that name, so a renamed target fails
            // here with a null reference instead of a silent miss.
            Face(Table.transform.Find(target).position);
            Tap("e");
        }

        [Fact]
        public void ASpinUsesUpTheTrayAndPaysAWinningColourIntoTheSharedCash()
        {
            StartInGame();
            var milk = Stock(ProductKind.Milk, false);
            SprintTo(milk.Object.transform.position, 1.6f);
            TakeWithE(milk);
            SprintTo(AtTable, 0);
            EOn("Tray");
            // Slot 0 means the milk took the first tray position.
            Assert.Equal(0, milk.RouletteSlot);
            Assert.Equal("ITEMS  $3", Table.ValueLabel.text);
            int cash = Cash;
            EOn("RED");
            Assert.True(State.Spinning);
            // The stake equals the tray's value, $3 for one milk.
            Assert.Equal(3, State.Stake);
            // The pocket is captured at spin start so the expected colour can be worked out after
            // the spin.
            int pocket = State.Pocket;
            // The wait of 7.1 s is just longer than the 7 s spin.
            Until(() => !State.Spinning, 7.1f);
            // One extra frame lets the payout and result label land before they are checked.
            Host.Frame();
            // The bet was RED, so colour index 0 counts as a win here.
            bool won = RouletteTable.ColorFor(pocket) == 0;
            // A win pays double the stake, so 3 becomes 6, and a loss pays 0.
            Assert.Equal(won ? 6 : 0, State.Payout);
            Assert.Equal(cash + State.Payout, Cash);
            // The item is used up whether the bet wins or loses.
            Assert.True(milk.Consumed);
            // The label reads the pocket number, two spaces and the colour name, then either "WON
            // +$6" or "LOST" on the next line.
            Assert.Equal($"{pocket}  {RouletteTable.ColorName(RouletteTable.ColorFor(pocket))}\n" + (won ? "WON  +$6" : "LOST"), Table.ResultLabel.text);
            Assert.Equal(won, Shows("+$6"));
        }

        [Fact]
        public void TheTableAsksForAStakeRefusesASeventhItemAndLocksTheTrayWhileSpinning()
        {
            StartInGame();
            SprintTo(AtGondola, 0);
            var kinds = new[] { ProductKind.Milk, ProductKind.Milk, ProductKind.Soda, ProductKind.Apple, ProductKind.Cereal, ProductKind.Cereal };
            // Slots 1 to 4 are filled at the gondola and slots 5 and 6 after moving to the wall
            // shelf.
            for (int slot = 0; slot < 6; slot++)
            {
                // An empty slot is selected first, or E would shelve the held item.
                if (slot == 4) SprintTo(AtWallShelf, 0);
                Tap((slot + 1).ToString());
                TakeWithE(Stock(kinds[slot], false));
            }
            SprintTo(AtTable, 0);
            // A bet with an empty tray must be refused with a prompt.
            EOn("GREEN");
            Assert.True(Shows("Place your items on the green tray before spinning."));
            // Each hotbar slot is selected in turn and its item is placed on the tray.
            for (int slot = 1; slot <= 6; slot++)
            {
                Tap(slot.ToString());
                EOn("Tray");
            }
            // Six items total $19: the two milks give $6, so the other four add up to $13.
            Assert.Equal("ITEMS  $19", Table.ValueLabel.text);
            SprintTo(AtWallShelf, 0);
            TakeWithE(Stock(ProductKind.Cereal, false));
            SprintTo(AtTable, 0);
            // The tray holds six items, so this seventh cereal is refused.
            EOn("Tray");
            Assert.True(Shows("The roulette tray is full."));
            EOn("BLACK");
            Assert.True(State.Spinning);
            // Once the BLACK spin has started, the tray refuses any access until the spin ends.
            EOn("Tray");
            Assert.True(Shows("Items are locked until the spin finishes."));
        }
    }
}
