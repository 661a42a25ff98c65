using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>Which items each kind of store accepts, decided by item type, skill and drop prefab name, and how
///   items are ranked by the station that crafts them.</summary>
internal static class EquipRules
{
    private static readonly HashSet<string> armor = new() { "Helmet", "Chest", "Legs", "Shoulder" };
    private static readonly HashSet<string> oneHanded = new() { "OneHandedWeapon" };
    private static readonly HashSet<string> weapons = new() { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield" };
    private static readonly HashSet<string> utility = new() { "Tool", "Torch", "Utility", "Trinket" };
    /// <summary>
    /// Clubs, axes and swords are in both sets. The item type decides between them: one-handed goes
    /// to KitSpine, two-handed to KitLong.
    /// </summary>
    private static readonly HashSet<string> hung = new() { "Swords", "Knives", "Axes", "Clubs" };
    private static readonly HashSet<string> standing = new() { "Spears", "Polearms", "Clubs", "Axes", "Swords" };
    /// <summary>
    /// This order sets the word order in ClassName. Both two-handed types share one word, which
    /// Distinct merges.
    /// </summary>
    private static readonly (string, string)[] typeWords =
    {
        ("Helmet", "helmet"), ("Chest", "chest"), ("Legs", "legs"), ("Shoulder", "cape"),
        ("OneHandedWeapon", "one-handed weapon"), ("TwoHandedWeapon", "two-handed weapon"), ("TwoHandedWeaponLeft", "two-handed weapon"),
        ("Bow", "bow"), ("Shield", "shield"), ("Tool", "tool"), ("Torch", "torch"), ("Utility", "wearable"), ("Trinket", "trinket")
    };

    /// <summary>
    /// Types are compared by enum name, so the sets above hold names.
    /// </summary>
    private static string Type(ItemDrop.ItemData item) => item.m_shared.m_itemType.ToString();

    public static readonly KeyValuePair<string, string>[] TypeHints =
    {
        new("Chest", "ArmorLeatherChest"), new("Legs", "ArmorLeatherLegs"), new("Shoulder", "CapeDeerHide"), new("Helmet", "HelmetLeather")
    };

    /// <summary>The item types of each menu group.</summary>
    public static readonly Dictionary<string, string[]> Groups = new(StringComparer.Ordinal)
    {
        ["armor"] = new[] { "Helmet", "Chest", "Legs", "Shoulder" },
        ["weapons"] = new[] { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow" },
        ["shields"] = new[] { "Shield" },
        ["tools"] = new[] { "Tool", "Torch" },
        ["larger_worn"] = new[] { "Utility" },
        ["small_trinkets"] = new[] { "Trinket" },
        ["saddles"] = Array.Empty<string>()
    };

    /// <summary>
    /// The item's class: the index of the menu group in Groups that holds its type; -1 for none.
    /// </summary>
    public static int SlotClass(ItemDrop.ItemData item) => Groups.Values.ToList().FindIndex(g => g.Contains(Type(item)));

    /// <summary>
    /// Without a drop prefab the shared name is searched, and a null name never matches.
    /// </summary>
    public static bool IsSaddle(ItemDrop.ItemData item) => (item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name ?? "")
        .IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>An item with an inventory icon; only those are accepted anywhere.</summary>
    public static bool Players(ItemDrop.ItemData item) =>
        item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 && item.m_shared.m_icons[0];

    /// <summary>
    /// An item without a drop prefab is never a backpack.
    /// </summary>
    public static bool IsBackpack(ItemDrop.ItemData item) => (item.m_dropPrefab ? item.m_dropPrefab.name : "")
        .IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>A bomb is a weapon by type only; the weapon rules never take those.</summary>
    public static bool IsBomb(ItemDrop.ItemData item) => (item.m_dropPrefab ? item.m_dropPrefab.name : "")
        .StartsWith("Bomb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trinkets count as armour here.
    /// </summary>
    public static bool Armor(ItemDrop.ItemData item) => Players(item) && (armor.Contains(Type(item)) || Type(item) == "Trinket") && !IsBackpack(item);

    public static bool Handheld(ItemDrop.ItemData item) => Players(item) && oneHanded.Contains(Type(item)) && !IsBomb(item);

    /// <summary>Why an item cannot be racked, null if it can: spears have their own rack, a weapon must actually
    ///   do damage, and thrown items are not racked.</summary>
    public static string NotForRack(ItemDrop.ItemData item, string what)
    {
        // The spear test comes first, so a spear gets this message even if it also fails the tests
        // below.
        if (item.m_shared.m_skillType == Skills.SkillType.Spears) return "Spears go in the Arsenal Long Rack.";
        if (item.m_shared.m_damages.GetTotalDamage() <= 0f) return what + " is no weapon: the weapon racks show weapons.";
        // No attack (null) does not count as thrown.
        if (item.m_shared.m_attack?.m_consumeItem == true
            || (item.m_dropPrefab ? item.m_dropPrefab.name : "").IndexOf("snowball", StringComparison.OrdinalIgnoreCase) >= 0)
            return what + " is for throwing: the weapon racks show weapons.";
        // Null means the item can be racked. RackWeapon passes null for what because it only
        // checks for null.
        return null;
    }

    /// <summary>A one-handed weapon that NotForRack lets through.</summary>
    public static bool RackWeapon(ItemDrop.ItemData item) => Handheld(item) && NotForRack(item, null) == null;

    /// <summary>Weapons and tools, not bombs.</summary>
    public static bool Arsenal(ItemDrop.ItemData item) => Players(item) && (weapons.Contains(Type(item)) || Type(item) == "Tool") && !IsBomb(item);

    /// <summary>Any armour or weapon, not backpacks or bombs.</summary>
    public static bool Combined(ItemDrop.ItemData item) => Players(item) && (armor.Contains(Type(item)) || weapons.Contains(Type(item))) && !IsBackpack(item) && !IsBomb(item);

    /// <summary>A whole figure: armour plus one-handed weapons and shields, no backpacks or bombs.</summary>
    public static bool Mannequin(ItemDrop.ItemData item) => Players(item) && !IsBackpack(item) && !IsBomb(item) &&
        (armor.Contains(Type(item)) || Type(item) is "OneHandedWeapon" or "Shield");

    /// <summary>
    /// Saddles and backpacks count whatever their item type.
    /// </summary>
    public static bool Utility(ItemDrop.ItemData item) => Players(item) && (utility.Contains(Type(item)) || IsSaddle(item) || IsBackpack(item));

    private static string Skill(ItemDrop.ItemData item) => item.m_shared.m_skillType.ToString();
    /// <summary>One-handed swords, knives, axes and clubs.</summary>
    public static bool KitSpine(ItemDrop.ItemData item) => Handheld(item) && hung.Contains(Skill(item));
    /// <summary>Shields.</summary>
    public static bool KitShield(ItemDrop.ItemData item) => Players(item) && Type(item) == "Shield";
    /// <summary>Two-handed spears, polearms, clubs, axes and swords, and one-handed spears.</summary>
    public static bool KitLong(ItemDrop.ItemData item) => Players(item) && !IsBomb(item)
        && standing.Contains(Skill(item)) && (Type(item) is "TwoHandedWeapon" or "TwoHandedWeaponLeft" || (Type(item) == "OneHandedWeapon" && Skill(item) == "Spears"));
    /// <summary>Bows in one spot, crossbows (bow or two-handed type) in the other.</summary>
    private static bool KitBows(ItemDrop.ItemData item) => Players(item) && Skill(item) == "Bows" && Type(item) == "Bow";
    /// <summary>
    /// Crossbows must have the Crossbows skill and one of these types.
    /// </summary>
    private static bool KitCrossbows(ItemDrop.ItemData item) => Players(item) && Skill(item) == "Crossbows"
        && Type(item) is "Bow" or "TwoHandedWeapon" or "TwoHandedWeaponLeft";
    /// <summary>
    /// KitAccepts hands out KitBows and KitCrossbows separately, never this combined test.
    /// </summary>
    public static bool KitBow(ItemDrop.ItemData item) => KitBows(item) || KitCrossbows(item);

    /// <summary>The test for a kit spot of this kind, null for any other kind.</summary>
    public static System.Func<ItemDrop.ItemData, bool> KitAccepts(string kind) => kind switch
    {
        "sword" or "knife" or "axe" or "mace" => KitSpine,
        "shield" or "shield_oversize" => KitShield,
        "spear" or "atgeir" or "sledge" or "two_handed_axe" or "sword_long" => KitLong,
        "bow" => KitBows,
        "crossbow" => KitCrossbows,
        _ => null
    };

    /// <summary>The item types a kit spot of this kind accepts.</summary>
    public static string[] KitTypes(string kind) => kind switch
    {
        "shield" or "shield_oversize" => new[] { "Shield" },
        "atgeir" or "sledge" or "spear" or "two_handed_axe" or "sword_long" => new[] { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft" },
        "bow" => new[] { "Bow" },
        "crossbow" => new[] { "Bow", "TwoHandedWeapon", "TwoHandedWeaponLeft" },
        _ => new[] { "OneHandedWeapon" }
    };

    /// <summary>The menu's words for what a place accepts: named from its test, else from its saddle flag or its
    ///   item types, with the place's own name as fallback.</summary>
    public static Func<ItemDrop.ItemData, bool> ClassAccepts(Func<ItemDrop.ItemData, bool> place) => place;

    public static string ClassName(StoreModel.EquipPlace p)
    {
        // Matched by method name, so only delegates made from these exact methods get a word. Any
        // other method, including a lambda, falls back to the place's name.
        if (p.Accepts != null) switch (ClassAccepts(p.Accepts).Method.Name)
        {
            case nameof(KitSpine): return "weapon";
            case nameof(KitShield): return "shield";
            case nameof(KitLong): return "long weapon";
            case nameof(KitBow): return "bow and crossbow";
            default: return p.Name;
        }
        if (p.Saddle) return "saddle";
        List<string> words = typeWords.Where(t => p.Types.Contains(t.Item1)).Select(t => t.Item2).Distinct().ToList();
        // One- and two-handed together read as "weapon". Types {OneHandedWeapon, TwoHandedWeapon,
        // Bow} give "weapon and bow".
        if (words.Contains("one-handed weapon") && words.Contains("two-handed weapon")) { words.Remove("two-handed weapon"); words[words.IndexOf("one-handed weapon")] = "weapon"; }
        // Three words read "helmet, chest and legs".
        return words.Count == 0 ? p.Name
            : words.Count == 1 ? words[0] : string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
    }

    /// <summary>The rank for one item: the recipe's station (none 0, workbench 1, forge 2, artisan table 3,
    ///   black forge and galdr table 4, unknown stations 1) times 1000, the station level needed times ten, and the
    ///   quality (capped at nine), so every piece made at a better station weighs more than every lesser one and
    ///   quality breaks ties; without a recipe only the quality counts.</summary>
    public static int Tier(ItemDrop.ItemData item) => Tier(item, RecipeOf(item));

    /// <summary>The same rank with an uncached recipe lookup.</summary>
    internal static int TierScan(ItemDrop.ItemData item) => Tier(item, ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null);

    /// <summary>GetRecipe scans the whole recipe list, so the recipe per item name is remembered, and forgotten
    ///   when the ObjectDB or its recipe count changes.</summary>
    private static readonly Dictionary<string, Recipe> recipeOf = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 so the first lookup always fills the cache.
    /// </summary>
    private static int recipeCount = -1;

    private static Recipe RecipeOf(ItemDrop.ItemData item)
    {
        ObjectDB db = ObjectDB.instance;
        if (!db) return null;
        // A new ObjectDB or a different recipe count empties the cache.
        if (!ReferenceEquals(db, cachedDb) || db.m_recipes.Count != recipeCount) { recipeOf.Clear(); cachedDb = db; recipeCount = db.m_recipes.Count; }
        // Keyed by the item's shared name. Items with a null name all share the "" entry.
        string key = item.m_shared.m_name ?? "";
        // A null result is stored too, so an item without a recipe is not scanned again.
        if (!recipeOf.TryGetValue(key, out Recipe recipe)) recipeOf[key] = recipe = db.GetRecipe(item);
        return recipe;
    }

    private static ObjectDB cachedDb;

    /// <summary>
    /// Forge (2) at level 3 with quality 2 gives 2032. Stations stay ahead of each other while
    /// level * 10 + 9 stays under 1000, that is, up to level 99.
    /// </summary>
    private static int Tier(ItemDrop.ItemData item, Recipe recipe)
    {
        // Capped at nine so quality never reaches the level's tens digit.
        if (!recipe) return Mathf.Min(9, item.m_quality);
        int station = !recipe.m_craftingStation ? 0 : stationRank.TryGetValue(recipe.m_craftingStation.name, out int s) ? s : 1;
        return station * 1000 + recipe.m_minStationLevel * 10 + Mathf.Min(9, item.m_quality);
    }

    private static readonly Dictionary<string, int> stationRank = new(StringComparer.Ordinal)
    {
        ["piece_workbench"] = 1, ["forge"] = 2, ["piece_artisanstation"] = 3, ["blackforge"] = 4, ["piece_magetable"] = 4,
    };

    /// <summary>For display, never per frame: the station, its level and the quality.</summary>
    public static string TierText(ItemDrop.ItemData item)
    {
        // Uncached, and the quality shown is not capped.
        Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
        return !recipe || !recipe.m_craftingStation ? "no recipe, q" + item.m_quality
            : recipe.m_craftingStation.name + " " + recipe.m_minStationLevel + ", q" + item.m_quality;
    }

    /// <summary>Block power at this item's quality (each quality above one adds the *PerLevel once).</summary>
    public static float Block(ItemDrop.ItemData item) =>
        item.m_shared.m_blockPower + item.m_shared.m_blockPowerPerLevel * Mathf.Max(0, item.m_quality - 1);
}
