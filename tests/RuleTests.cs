/*
 * Calls two static rules directly, with no game started: player-name cleaning in
 * MultiplayerSession and the mapping from display names back to product kinds in ProductEconomy.
 */
using Devolution.Multiplayer;
using Devolution.Player;
using Xunit;

namespace Devolution.Tests
{
    // The game's own rules that need no running engine.
    public class RuleTests
    {
        [Fact]
        public void CleanNameKeepsLettersDigitsSpaceUnderscoreDashCutTo16ThenTrimmed()
        {
            // The "!" is dropped and the surrounding spaces are trimmed.
            Assert.Equal("Abc", MultiplayerSession.CleanName("  Ab!c  "));
            // Blank or null input falls back to "Player".
            Assert.Equal("Player", MultiplayerSession.CleanName("   "));
            Assert.Equal("Player", MultiplayerSession.CleanName(null));
            // Nineteen letters are cut down to the first sixteen.
            Assert.Equal("ABCDEFGHIJKLMNOP", MultiplayerSession.CleanName("ABCDEFGHIJKLMNOPQRS"));
            Assert.Equal("Ann_Lee-2", MultiplayerSession.CleanName("  Ann_Lee-2"));
        }

        [Fact]
        public void DisplayNamesMapBackToTheirProductKindsButWeaponsAndBlanksDoNot()
        {
            // Matching ignores letter case.
            Assert.Equal(ProductKind.WaterBottle, ProductEconomy.KindFromDisplayName("water BOTTLE"));
            Assert.Equal(ProductKind.Tomato, ProductEconomy.KindFromDisplayName(ProductEconomy.DisplayName(ProductKind.Tomato)));
            // Names that are not products, such as a weapon or a blank, give None.
            Assert.Equal(ProductKind.None, ProductEconomy.KindFromDisplayName("Pistol"));
            Assert.Equal(ProductKind.None, ProductEconomy.KindFromDisplayName(" "));
        }
    }
}
