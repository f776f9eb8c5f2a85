/*
 * Holds the fixed price and model table for store products and weapons, and answers lookups by
 * kind or display name. Every lookup by kind goes through Find, which searches Weapons before
 * Definitions and falls back to a default struct. As a result, unknown kinds yield a null name
 * (shown as "Item") and prices of zero. Display-name lookup searches only Definitions, so a weapon
 * cannot be resolved from its name. Icons load lazily from Resources and are cached per kind,
 * misses included.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Devolution.Player
{
/// <summary>
/// Immutable price and asset record for one item. The default value, with null strings and zero
/// prices, is what Find returns for a kind in neither table.
/// </summary>
public readonly struct ProductDefinition
{
    public readonly ProductKind Kind;
    public readonly string DisplayName;
    public readonly string ModelPath;
    /// <summary>
    /// RouletteTable.Accepts treats a value above zero as a valid stake.
    /// </summary>
    public readonly int BuyPrice;
    public readonly int SellPrice;
    public ProductDefinition(ProductKind kind, string displayName, string modelPath, int buyPrice, int sellPrice)
    {
        Kind = kind; DisplayName = displayName; ModelPath = modelPath; BuyPrice = buyPrice; SellPrice = sellPrice;
    }
}

public static class ProductEconomy
{
    public const int StartingCash = 20;
    /// <summary>
    /// In every entry SellPrice is at least BuyPrice, with a markup of 0 to 3; for example, Potion
    /// Bottle buys at 7 and sells at 10.
    /// </summary>
    static readonly ProductDefinition[] Definitions = new[]
    {
        new ProductDefinition(ProductKind.ApplePie, "Apple Pie", "Assets/Products/Apple/Apple Pie.glb", 4, 5),
        new ProductDefinition(ProductKind.Apple, "Apple", "Assets/Products/Apple/Apple.glb", 2, 2),
        new ProductDefinition(ProductKind.Banana, "Banana", "Assets/Products/Banana.glb", 2, 2),
        new ProductDefinition(ProductKind.Bread, "Bread", "Assets/Products/Bread.glb", 3, 4),
        new ProductDefinition(ProductKind.Cereal, "Cereal", "Assets/Products/Cereal.glb", 4, 5),
        new ProductDefinition(ProductKind.Cheese, "Cheese", "Assets/Products/Cheese.glb", 4, 5),
        new ProductDefinition(ProductKind.ChickenDrumstick, "Chicken Drumstick", "Assets/Products/Chicken/Chicken Drumstick.glb", 3, 4),
        new ProductDefinition(ProductKind.LiveChicken, "Live Chicken", "Assets/Products/Chicken/Live Chicken.glb", 6, 8),
        new ProductDefinition(ProductKind.RoastedChicken, "Roasted Whole Chicken", "Assets/Products/Chicken/Roasted Whole Chicken.glb", 5, 7),
        new ProductDefinition(ProductKind.Corn, "Corn", "Assets/Products/Corn/Corn.glb", 2, 2),
        new ProductDefinition(ProductKind.Popcorn, "Popcorn", "Assets/Products/Corn/Popcorn.glb", 3, 4),
        new ProductDefinition(ProductKind.Egg, "Egg", "Assets/Products/Egg.glb", 2, 2),
        new ProductDefinition(ProductKind.FrenchFries, "French Fries", "Assets/Products/Fries/French fries.glb", 3, 4),
        new ProductDefinition(ProductKind.Potato, "Potato", "Assets/Products/Fries/Potato.glb", 2, 2),
        new ProductDefinition(ProductKind.Milk, "Milk", "Assets/Products/Milk.glb", 3, 4),
        new ProductDefinition(ProductKind.PeanutButter, "Peanut Butter", "Assets/Products/Peanut Butter/Peanut Butter.glb", 4, 5),
        new ProductDefinition(ProductKind.Peanut, "Peanut", "Assets/Products/Peanut Butter/Peanut.glb", 3, 4),
        new ProductDefinition(ProductKind.PillBottle, "Pill Bottle", "Assets/Products/Pills/Pill Bottle.glb", 5, 7),
        new ProductDefinition(ProductKind.PotionBottle, "Potion Bottle", "Assets/Products/Pills/Potion Bottle.glb", 7, 10),
        new ProductDefinition(ProductKind.Soda, "Soda", "Assets/Products/Soda.glb", 3, 4),
        new ProductDefinition(ProductKind.Steak, "Steak", "Assets/Products/Steak.glb", 6, 8),
        new ProductDefinition(ProductKind.ToiletPaper, "Toilet Paper", "Assets/Products/Toilet Paper.glb", 4, 5),
        new ProductDefinition(ProductKind.Pot, "Pot", "Assets/Products/Water/Pot.glb", 5, 7),
        new ProductDefinition(ProductKind.WaterBottle, "Water Bottle", "Assets/Products/Water/Water Bottle.glb", 2, 2),
        new ProductDefinition(ProductKind.Ketchup, "Ketchup", "Assets/Products/ketchup/Ketchup.glb", 3, 4),
        new ProductDefinition(ProductKind.Tomato, "Tomato", "Assets/Products/ketchup/Tomato.glb", 2, 2),
        new ProductDefinition(ProductKind.Grapes, "Grapes", "Assets/Products/wine/Grapes.glb", 3, 4),
        new ProductDefinition(ProductKind.WineBottle, "Wine Bottle", "Assets/Products/wine/Wine Bottle.glb", 6, 8),
    };
    /// <summary>
    /// A null entry records that the resource was missing, so the warning is logged once per kind.
    /// </summary>
    static readonly Dictionary<ProductKind, Texture2D> Icons = new Dictionary<ProductKind, Texture2D>();

    /// <summary>
    /// Kept out of AllProducts and KindFromDisplayName but still priced through Find. Their
    /// SellPrice is zero.
    /// </summary>
    public static readonly ProductDefinition[] Weapons = new[]
    {
        new ProductDefinition(ProductKind.Pistol, "Pistol", "Assets/guns/FBX/Pistol.fbx", 50, 0),
        new ProductDefinition(ProductKind.SMG, "SMG", "Assets/guns/FBX/P90.fbx", 100, 0),
    };
    /// <summary>
    /// A read-only view of the product array, without weapons.
    /// </summary>
    public static IReadOnlyList<ProductDefinition> AllProducts => Definitions;
    /// <summary>
    /// A kind in neither table falls through Find to the default struct, whose null name becomes
    /// "Item".
    /// </summary>
    public static string DisplayName(ProductKind kind) => Find(kind).DisplayName ?? "Item";
    /// <summary>
    /// Zero for a kind in neither table.
    /// </summary>
    public static int BuyPrice(ProductKind kind) => Find(kind).BuyPrice;
    public static int SellPrice(ProductKind kind) => Find(kind).SellPrice;
    /// <summary>
    /// Case-insensitive match, so "apple pie" gives ApplePie. Blank input, an unmatched name or a
    /// weapon name gives None.
    /// </summary>
    public static ProductKind KindFromDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return ProductKind.None;
        foreach (var p in Definitions)
            if (string.Equals(p.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)) return p.Kind;
        return ProductKind.None;
    }
    /// <summary>
    /// Weapons are searched first, so a kind listed in both tables would take the weapon entry.
    /// </summary>
    static ProductDefinition Find(ProductKind kind)
    {
        foreach (var p in Weapons) if (p.Kind == kind) return p;
        foreach (var p in Definitions) if (p.Kind == kind) return p;
        return default;
    }
    /// <summary>
    /// Loads ProductIcons/ followed by the enum name, such as ProductIcons/ApplePie.
    /// </summary>
    public static Texture2D Icon(ProductKind kind)
    {
        if (kind == ProductKind.None) return null;
        if (Icons.TryGetValue(kind, out var cached)) return cached;
        var icon = Resources.Load<Texture2D>("ProductIcons/" + kind);
        if (icon == null) Debug.LogWarning($"Missing product model icon for {kind}. Rebuild product icons in Tools/Devolution.");
        // Storing a null result too stops later calls from retrying the load and repeating the
        // warning.
        Icons[kind] = icon;
        return icon;
    }
}
}
