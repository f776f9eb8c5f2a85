/*
 * Lists the products the game tracks, stored as bytes so ArrivalState can carry three of them
 * compactly; None is 0, the default of an unset field.
 */
namespace Devolution.Player
{
    /// <summary>
    /// Values are explicit, so reordering entries never changes what a sent byte means.
    /// </summary>
    public enum ProductKind : byte
    {
        None = 0,
        ApplePie = 1,
        Apple = 2,
        Banana = 3,
        Bread = 4,
        Cereal = 5,
        Cheese = 6,
        ChickenDrumstick = 7,
        LiveChicken = 8,
        RoastedChicken = 9,
        Corn = 10,
        Popcorn = 11,
        Egg = 12,
        FrenchFries = 13,
        Potato = 14,
        Milk = 15,
        PeanutButter = 16,
        Peanut = 17,
        PillBottle = 18,
        PotionBottle = 19,
        Soda = 20,
        Steak = 21,
        ToiletPaper = 22,
        Pot = 23,
        WaterBottle = 24,
        Ketchup = 25,
        Tomato = 26,
        Grapes = 27,
        WineBottle = 28,
        Pistol = 29,
        SMG = 30,
    }
}
