/*
 * Sorts items into storage categories such as arrows, bolts, ore, metal, raw meat, crops, meals
 * and meads, using name sets built from the loaded ObjectDB recipes and the ZNetScene prefabs for
 * cooking stations, fermenters, coal-fired smelters and plants. The public predicates call Refresh
 * first, and it rebuilds the sets only when either game instance has changed. Every set holds
 * shared m_name tokens, so lookups compare an item's m_name. Smelter conversions are staged and
 * sorted only after the cooking-station inputs are known, so food a coal-fired station takes is
 * never filed as ore. Some final decisions are passed to StorageReviewPolicy.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Calsato.Storehouse;

internal static class ItemRules
{
    /// <summary>
    /// These hold the instances the sets were last built from. Both start null, so a call made
    /// before any world is loaded matches them and leaves every set empty.
    /// </summary>
    private static ObjectDB? forDb;
    private static ZNetScene? forScene;
    /// <summary>
    /// This holds every item a recipe, cooking station or fermenter produces. Meal and Plant both
    /// depend on it.
    /// </summary>
    private static readonly HashSet<string> made = new HashSet<string>();
    private static readonly HashSet<string> raw = new HashSet<string>();      // raw meat and fish: the cooking station's input
    /// <summary>
    /// This holds the outputs of the cookingstation prefabs, which RawMeat also counts.
    /// </summary>
    private static readonly HashSet<string> roasted = new HashSet<string>();
    private static readonly HashSet<string> ores = new HashSet<string>();     // smelter inputs that are not food: the ores
    private static readonly HashSet<string> fuel = new HashSet<string>();     // what that smelter burns
    private static readonly HashSet<string> grown = new HashSet<string>();    // what a named plant drops when it matures
    private static readonly HashSet<string> bars = new HashSet<string>();     // what the same smelter makes from them: the bars
    private static readonly HashSet<string> brewed = new HashSet<string>();   // what comes out of a vat
    private static readonly HashSet<string> brewing = new HashSet<string>();  // what goes into one, finished or raw
    /// <summary>
    /// This is staging for one Refresh only. It is sorted into ores and bars after the prefab scan
    /// and then cleared.
    /// </summary>
    private static readonly List<(string Station, ItemDrop From, ItemDrop To)> smelts = new List<(string, ItemDrop, ItemDrop)>();

    /// <summary>
    /// These fixed tokens count as raw meat whatever the stations say.
    /// </summary>
    private static readonly HashSet<string> animalParts = new HashSet<string>
    {
        "$item_entrails", "$item_bloodclot", "$item_bloodbag", "$item_freezegland",
    };
    /// <summary>
    /// Eggs are kept out of RawMeat and counted by Plant instead.
    /// </summary>
    private static readonly HashSet<string> eggs = new HashSet<string>
    {
        "$item_chicken_egg", "$item_voltureegg", "$item_asksvin_egg",
    };

    private static bool Ammo(ItemDrop.ItemData i)
    {
        var t = i.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
    }
    /// <summary>
    /// An arrow needs the arrow ammo token, an ammo item type and the EquipRules.Players check.
    /// Bolt differs only in the ammo token.
    /// </summary>
    public static bool Arrow(ItemDrop.ItemData i) => i.m_shared.m_ammoType == "$ammo_arrows" && Ammo(i) && EquipRules.Players(i);
    public static bool Bolt(ItemDrop.ItemData i) => i.m_shared.m_ammoType == "$ammo_bolts" && Ammo(i) && EquipRules.Players(i);
    public static bool ArrowOrBolt(ItemDrop.ItemData i) => Arrow(i) || Bolt(i);

    private static void Refresh()
    {
        var db = ObjectDB.instance;
        var scene = ZNetScene.instance;
        if (db == forDb && scene == forScene)
        {
            return;
        }
        forDb = db;
        forScene = scene;
        // Every derived set is cleared before rebuilding, so items from a previous world or mod
        // set do not linger.
        foreach (var s in new[] { made, raw, roasted, ores, fuel, grown, bars, brewed, brewing })
        {
            s.Clear();
        }
        if (db)
        {
            foreach (var recipe in db.m_recipes)
            {
                if (recipe && recipe.m_item)
                {
                    Add(made, recipe.m_item);
                }
            }
        }
        if (scene)
        {
            foreach (var prefab in scene.m_prefabs)
            {
                if (!prefab)
                {
                    continue;
                }
                var cs = prefab.GetComponent<CookingStation>();
                if (cs != null)
                {
                    foreach (var c in cs.m_conversion)
                    {
                        if (c == null)
                        {
                            continue;
                        }
                        Add(made, c.m_to);
                        // Only prefabs whose name contains "cookingstation" (an ordinal,
                        // case-sensitive match) feed raw and roasted. Other cooking stations only
                        // add their outputs to made.
                        if (prefab.name.Contains("cookingstation")) // the raw meat straight off the animals goes in here
                        {
                            Add(raw, c.m_from);
                            Add(roasted, c.m_to);
                        }
                    }
                }
                var fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null)
                {
                    foreach (var c in fermenter.m_conversion)
                    {
                        if (c == null)
                        {
                            continue;
                        }
                        Add(made, c.m_to);
                        Add(brewed, c.m_to);
                        Add(brewing, c.m_from);
                    }
                }
                var smelter = prefab.GetComponent<Smelter>();
                // Smelters burning anything other than the prefab named "Coal" are skipped
                // entirely, so neither their fuel nor their conversions are counted.
                if (smelter != null && smelter.m_fuelItem && smelter.m_fuelItem.name == "Coal")
                {
                    Add(fuel, smelter.m_fuelItem);
                    foreach (var c in smelter.m_conversion)
                    {
                        if (c?.m_from && c.m_to)
                        {
                            smelts.Add((prefab.name, c.m_from, c.m_to));
                        }
                    }
                }
                var plant = prefab.GetComponent<Plant>();
                if (plant != null)
                {
                    foreach (var grownPrefab in plant.m_grownPrefabs)
                    {
                        if (!grownPrefab)
                        {
                            continue;
                        }
                        var pickable = grownPrefab.GetComponent<Pickable>();
                        if (pickable != null && pickable.m_itemPrefab)
                        {
                            // GetComponent may return null here; Add ignores it.
                            Add(grown, pickable.m_itemPrefab.GetComponent<ItemDrop>());
                        }
                    }
                }
            }
        }
        var odd = new List<string>();
        foreach (var (station, from, to) in smelts)
        {
            // A conversion whose input is raw meat, or whose input or output is edible, is only
            // logged. For example, an input with m_food 0 whose output has m_foodStamina 10 lands
            // in odd, not in ores or bars.
            if (raw.Contains(from.m_itemData?.m_shared?.m_name ?? "") || Edible(from) || Edible(to))
            {
                odd.Add(from.name + " (" + station + ")");
            }
            else
            {
                Add(ores, from);
                Add(bars, to);
            }
        }
        if (odd.Count > 0)
        {
            // Distinct drops entries repeated by one station listing the same input twice.
            Plugin.Log.LogInfo("Item types: food a coal-fired station takes, not ore: " + string.Join(", ", odd.Distinct()) + ".");
        }
        smelts.Clear();
        // The world's item list depends on which mods are installed, so say what each set found;
        // the early pass that finds nothing logs nothing.
        if (db && scene)
        {
            Plugin.Log.LogInfo($"Item types: {made.Count} made items, {raw.Count} raw for the cooking station, {ores.Count} smelter inputs, " +
                $"{fuel.Count} smelter fuel(s), {grown.Count} crop yields, {brewing.Count} fermenter bases, {brewed.Count} fermenter drinks.");
        }
    }

    /// <summary>
    /// This skips a missing or destroyed drop and absent item data. HashSet.Add ignores repeats.
    /// </summary>
    private static void Add(HashSet<string> set, ItemDrop? d)
    {
        var name = d ? d.m_itemData?.m_shared?.m_name : null;
        if (name != null)
        {
            set.Add(name);
        }
    }

    private static bool Consumable(ItemDrop.ItemData i) => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
    private static bool Food(ItemDrop.ItemData i) => i.m_shared.m_food > 0f || i.m_shared.m_foodStamina > 0f || i.m_shared.m_foodEitr > 0f;
    /// <summary>
    /// Unlike Food, this works on the prefab and also counts Consumable or Fish item types with no
    /// food values.
    /// </summary>
    private static bool Edible(ItemDrop it) => it.m_itemData?.m_shared is { } sh && (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f || sh.m_itemType is ItemDrop.ItemData.ItemType.Consumable or ItemDrop.ItemData.ItemType.Fish);
    public static bool Mead(ItemDrop.ItemData i)
    {
        Refresh();
        // The fermenter flag is true for both inputs and outputs. The prefab name is passed as
        // null when there is no drop prefab.
        return StorageReviewPolicy.MeadProduct(Consumable(i), Food(i), brewed.Contains(i.m_shared.m_name) || brewing.Contains(i.m_shared.m_name),
            i.m_dropPrefab ? i.m_dropPrefab.name : null);
    }
    public static bool ArcaneCore(ItemDrop.ItemData i) => i.m_dropPrefab && i.m_dropPrefab.name == "SurtlingCore";
    public static bool CoinOrGold(ItemDrop.ItemData i)
    {
        // Only Material or Misc items with a drop prefab qualify. Ores are then excluded, so an
        // ore whose prefab name passes CoinOrGoldName is not filed as coin.
        if (!i.m_dropPrefab || (i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Misc))
        {
            return false;
        }
        Refresh();
        return !ores.Contains(i.m_shared.m_name) && StorageReviewPolicy.CoinOrGoldName(i.m_dropPrefab.name);
    }
    public static bool Jewel(ItemDrop.ItemData i) => i.m_dropPrefab && StorageReviewPolicy.JewelName(i.m_dropPrefab.name);
    public static bool RawMeat(ItemDrop.ItemData i)
    {
        Refresh();
        var name = i.m_shared.m_name;
        // Fish, cooking-station inputs and outputs, and the fixed animal parts all count, unless
        // the item is an egg.
        return !Egg(i) && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish || raw.Contains(name) || roasted.Contains(name) || animalParts.Contains(name));
    }
    private static bool Egg(ItemDrop.ItemData i) => eggs.Contains(i.m_shared.m_name);
    public static bool Plant(ItemDrop.ItemData i)
    {
        Refresh();
        // Here && binds tighter than ||, so this reads as egg, or crop yield, or a consumable food
        // that nothing produces. A foraged food with m_food above 0 and no recipe therefore
        // counts.
        return Egg(i) || grown.Contains(i.m_shared.m_name) || Consumable(i) && Food(i) && !made.Contains(i.m_shared.m_name);
    }
    public static bool Ore(ItemDrop.ItemData i)
    {
        Refresh();
        return ores.Contains(i.m_shared.m_name);
    }
    public static bool StoneCoal(ItemDrop.ItemData i)
    {
        Refresh();
        return fuel.Contains(i.m_shared.m_name);
    }
    public static bool Metal(ItemDrop.ItemData i)
    {
        Refresh();
        return bars.Contains(i.m_shared.m_name);
    }

    public static bool Meal(ItemDrop.ItemData i)
    {
        Refresh();
        // This is the complement of Plant's last clause: consumable food that some recipe or
        // station produces.
        return Consumable(i) && Food(i) && made.Contains(i.m_shared.m_name);
    }
    public static bool Supplies(ItemDrop.ItemData i) => Mead(i) || Meal(i);
}
