/*
 * Sorts item prefab names into storage groups using comma-separated default lists and name
 * patterns, and counts item types that have not yet been given a place. The lookup sets are built
 * once from the list constants when the class initialises, and every method reads them without
 * changing any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsato.Storehouse
{
    internal static class StorageReviewPolicy
    {
        public const string PantryUncooked = "BakedPoteitrUncooked,FishAndBreadUncooked,HoneyGlazedChickenUncooked,KaleChipsUncooked,LoxPieUncooked,MagicallyStuffedShroomUncooked,MeatPlatterUncooked,MisthareSupremeUncooked,OvenPancakeUncooked,PiquantPieUncooked,RoastedCrustPieUncooked,VikingCupcakeUncooked";
        public const string PantryDefaults = "SpiceForests,SpicePlains,SpiceMountains,SpiceOceans,SpiceMistlands,SpiceDeepNorth,SpiceAshlands,BarleyFlour,OatFlour,BreadDough,FragrantBundle,FeastAshlands_Material,FeastBlackforest_Material,FeastDeepNorth_Material,FeastMeadows_Material,FeastMistlands_Material,FeastMountains_Material,FeastOceans_Material,FeastPlains_Material,FeastSwamps_Material,BakedPoteitrUncooked,FishAndBreadUncooked,HoneyGlazedChickenUncooked,KaleChipsUncooked,LoxPieUncooked,MagicallyStuffedShroomUncooked,MeatPlatterUncooked,MisthareSupremeUncooked,OvenPancakeUncooked,PiquantPieUncooked,RoastedCrustPieUncooked,VikingCupcakeUncooked";
        public const string CooperLegacy = "Tar,Resin,Sap,Guck,Eitr,Ooze,RoyalJelly";
        public const string CooperDefaults = "Tar,Resin,Sap,Guck,Ooze,RoyalJelly,Honey,CharcoalResin,OozeMork,HatefulBlood,Voidplasm,BlobVial,Ectoplasm,ProustitePowder";
        public const string ValuablesDefaults = "Coins,Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,AncientCoin,SilverNecklace,CrownJewel,Pot_Shard*";
        public const string TreasureDefaults = "Coins,AncientCoin,Gold";
        public const string JewellerDefaults = "Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,SilverNecklace,CrownJewel,Pot_Shard*";
        /// <summary>
        /// Case-insensitive set of the pantry's uncooked foods, used to tell those apart from other
        /// names ending in "Uncooked".
        /// </summary>
        static readonly HashSet<string> uncookedFoods =
            new HashSet<string>(PantryUncooked.Split(','), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True only for a name that ends in "Uncooked" and is not in the pantry list.
        /// "FishAndBreadUncooked" gives false because it is listed, "BreadDough" gives false for
        /// lacking the suffix, and an unlisted "XUncooked" gives true.
        /// </summary>
        public static bool NonFoodUncooked(string prefab) =>
            !string.IsNullOrEmpty(prefab) && prefab.EndsWith("Uncooked", StringComparison.OrdinalIgnoreCase)
            && !uncookedFoods.Contains(prefab);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the MeadBase exclusion applies only to the
        /// Mead branch. "MeadBaseTasty" is rejected, "MeadHealthMinor" is accepted, and
        /// "BarleyWine" matches on its own.
        /// </summary>
        public static bool MeadProductName(string prefab) =>
            !string.IsNullOrEmpty(prefab)
            && (prefab.Equals("BarleyWine", StringComparison.OrdinalIgnoreCase)
                || prefab.StartsWith("Mead", StringComparison.OrdinalIgnoreCase)
                   && !prefab.StartsWith("MeadBase", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A fermenter flag is enough by itself; otherwise the item must be a consumable, not food,
        /// and have a mead-style name.
        /// </summary>
        public static bool MeadProduct(bool consumable, bool food, bool fermenter, string prefab) =>
            fermenter || (consumable && !food && MeadProductName(prefab));

        /// <summary>
        /// Blocks only when the store is exactly "treasure" (ordinal, case-sensitive) and coinHome
        /// is set; in that case only "Coins" passes.
        /// </summary>
        public static bool CoinWellAllows(string store, bool coinHome, string prefab) =>
            store != "treasure" || !coinHome || prefab == "Coins";

        /// <summary>
        /// Wildcard entries are dropped here and handled by the prefix checks in ValuableName
        /// instead.
        /// </summary>
        static readonly HashSet<string> valuables = new HashSet<string>(
            ValuablesDefaults.Split(',').Where(n => !n.Contains('*')), StringComparer.Ordinal);

        public static bool ValuableName(string prefab) =>
            prefab != null && (valuables.Contains(prefab)
                || prefab.StartsWith("AncientGemstone", StringComparison.Ordinal)
                || prefab.StartsWith("Pot_Shard", StringComparison.Ordinal));

        /// <summary>
        /// "Ruby" is a jewel; "Coins" is valuable but contains "coin", so it is excluded.
        /// </summary>
        public static bool JewelName(string prefab) => ValuableName(prefab) && !CoinOrGoldName(prefab);

        public static bool CoinOrGoldName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // A name must contain "coin" or "gold" in any case before the exclusions are tried;
            // for example, "GoldOre" passes this step but is rejected by the "Ore" suffix check.
            if (prefab.IndexOf("coin", StringComparison.OrdinalIgnoreCase) < 0
                && prefab.IndexOf("gold", StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (notTreasure.Any(w => prefab.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
            if (prefab.EndsWith("Key", StringComparison.OrdinalIgnoreCase)) return false;
            return !prefab.EndsWith("Ore", StringComparison.OrdinalIgnoreCase);
        }

        static readonly string[] notTreasure = { "uncooked", "mold", "mould", "ammo" };

        public static int UnrepresentedKinds(IReadOnlyList<string> types,
                                             IReadOnlyList<int> places, int processed)
        {
            var remaining = new HashSet<string>(types, StringComparer.Ordinal);
            // The loop stops at the shortest of the two lists and processed, and a negative
            // processed skips it. Duplicates in types collapse into one entry, so types [A,A,B]
            // with places [-1,3,-1] and processed 3 leave {B} and return 1.
            for (int i = 0; i < Math.Min(types.Count, Math.Min(places.Count, processed)); i++)
                if (places[i] >= 0) remaining.Remove(types[i]);
            return remaining.Count;
        }

        static readonly HashSet<string> wetParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "entrails", "bloodclot", "giantbloodsack", "bloodbag", "freezegland"
        };

        public static bool CanHangMeat(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab.IndexOf("egg", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // The six-character "$item_" prefix is stripped and underscores are removed before the
            // lookup, so "$item_blood_bag" becomes "bloodbag" and is refused.
            string basename = prefab.StartsWith("$item_", StringComparison.OrdinalIgnoreCase) ? prefab.Substring(6) : prefab;
            return !wetParts.Contains(basename.Replace("_", ""));
        }
    }
}
