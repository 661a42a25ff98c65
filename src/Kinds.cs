/*
 * Builds a static catalogue of storage piece kinds and answers lookups against it. Three kinds are
 * written out by hand (Strongbox, Crib and Bin). The rest come from the Store and Shelf factories
 * into Stores, each filling a Kind with a prefab name, a '$' token, a base chest, a section name,
 * default rows, a recipe, a station and filter settings. Released and NextRelease list the slugs
 * that count as in release. All keeps Crib plus only those Stores entries, ordered by their place
 * in Groups, and ByToken, Buildable, GroupOf and Rank query these tables. The static fields are
 * initialised in textual order, so each table must stay below every field its initialiser reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse
{
    /// <summary>
    /// Holds only static data and static queries. Every table is built once, when the class is
    /// first used. Callers share the same arrays and sets, so a change to an element of Stores, All
    /// or either set at run time is seen by every reader.
    /// </summary>
    internal static class Kinds
    {
        /// <summary>
        /// Default grid width. Store divides a kind's unit count by this whenever its own columns
        /// argument is 0 or less. The Kind's Columns field still keeps that raw argument, so it
        /// reads 0 rather than 8 for such kinds.
        /// </summary>
        public const int Columns = 8;
        public const int MinRows = 1;

        /// <summary>
        /// Drops every character listed in notInSection and keeps the others in order. A title with
        /// an equals sign, bracket, quote, backslash, tab or newline therefore still yields a
        /// one-line section name without them. "Coal &amp; Stone Bunker" passes through unchanged
        /// because '&amp;' is not listed. A null title throws inside Where.
        /// </summary>
        private static string SectionSafe(string title)
        {
            return new string(title.Where(c => Array.IndexOf(notInSection, c) < 0).ToArray());
        }

        /// <summary>
        /// Factory for the generic storehouse kinds. The arguments after station are optional.
        /// piece names a variant and lengthens the id, prefab overrides the generated prefab name,
        /// and display, planks, rounds, mirror, columns, heap and homes are copied straight onto
        /// the Kind. The unit count itself is not kept; only the row count derived from it is.
        /// Build and Dress capture slug, piece and title and call StoreModel.Get only when invoked,
        /// so building the catalogue creates no models.
        /// </summary>
        private static Kind Store(string slug, string title, string desc, string label,
            Func<ItemDrop.ItemData, bool> rule, string accepts, int units, Placement placement, string recipe,
            string station, string piece = null, string prefab = null, bool display = false, int planks = 0, string[] rounds = null, bool mirror = false, int columns = 0, bool heap = false, bool homes = false)
        {
            // A variant piece is joined with an underscore. Slug "emergencyshelf" with piece "2"
            // gives id "emergencyshelf_2", which keeps the three shelves' prefabs and tokens
            // distinct although they share one slug.
            string id = piece == null ? slug : slug + "_" + piece;
            // An explicit prefab wins; otherwise the name is "piece_storehouse_" plus the id. The
            // token is this name with a leading '$', and it is what ByToken matches.
            prefab = prefab ?? "piece_storehouse_" + id;
            // Every generic kind names the plain wood chest as its Base and uses the section
            // prefix "4 - ", after the hand-written kinds' "1 - " to "3 - ". DefaultRows is units
            // divided by the grid width, rounded up. Rootbin's 72 units over 8 columns give (72 +
            // 7) / 8 = 9 rows. The 13x5 trophy hall's 65 units over 13 columns give (65 + 12) / 13
            // = 5. A weapon rack's 8 units give 1.
            return new Kind
            {
                Title = title,
                Prefab = prefab,
                Token = "$" + prefab,
                Base = "piece_chest_wood",
                Section = "4 - " + SectionSafe(title),
                Slug = slug,
                Piece = piece,
                Desc = desc,
                FilterLabel = label,
                Rule = rule,
                DefaultAccepts = accepts,
                DefaultRows = (units + (columns > 0 ? columns : Columns) - 1) / (columns > 0 ? columns : Columns),
                Columns = columns,
                Placement = placement,
                DefaultRecipe = recipe,
                DefaultStation = station,
                Display = display,
                Planks = planks,
                Rounds = rounds,
                Mirror = mirror,
                Heap = heap,
                Homes = homes,
                Build = (go, container) => StoreModel.Get(slug, piece, title).BuildPiece(go, false),
                Dress = go => StoreModel.Get(slug, piece, title).BuildPiece(go, true),
            };
        }

        /// <summary>
        /// Sets the Kind's Shown name and returns the same instance, so the call can wrap a Store
        /// call inline inside the Stores initializer. The Title, prefab and token that Store built
        /// are left unchanged.
        /// </summary>
        private static Kind Shown(string name, Kind k) { k.Shown = name; return k; }
        /// <summary>
        /// Same inline pattern for a refusal set and its reason. The given HashSet is stored by
        /// reference, so later changes to that set show through the Kind.
        /// </summary>
        private static Kind Never(HashSet<string> refused, string why, Kind k) { k.Never = refused; k.NeverWhy = why; return k; }

        // Wall shelves for what you grab in a hurry: one, two or three planks wide.
        private static Kind Shelf(int planks, string recipe)
        {
            // All three widths share this one slug. They therefore share release membership, the
            // "Shelves" group and one Rank, while the plank count, passed as the piece variant,
            // keeps their prefabs apart.
            string slug = "emergencyshelf";
            // Pluralises by count: 1 gives "Shelf (1 plank)" and 2 gives "Shelf (2 planks)". The
            // parentheses are not in notInSection, so the section reads "4 - Shelf (2 planks)".
            string title = $"Shelf ({planks} plank{(planks > 1 ? "s" : "")})";
            // Any plank count other than 1 or 2 is worded as "three planks".
            string words = planks == 2 ? "two planks" : planks == 1 ? "one plank" : "three planks";
            // Passes no label, rule or accept list, and 0 units, which Store turns into (0 + 7) /
            // 8 = 0 default rows. The plank count is formatted with the invariant culture so the
            // id and prefab name do not depend on the machine's locale. Display is switched on,
            // and planks is passed a second time as the Kind's Planks.
            return Store(slug, title, $"A 2 m wall shelf with {words} for what you grab in a hurry. Holds anything; only what fits on the planks shows. Hangs on a wall.", null, null, null, 0,
                Placement.Wall, recipe, "piece_workbench", planks.ToString(CultureInfo.InvariantCulture), null, true, planks, new[] { "_r5", "_r4" });
        }

        /// <summary>
        /// Crib has no Slug, so InRelease alone would reject it; this check names it explicitly.
        /// Strongbox and Bin are also slug-less and are not buildable by this test.
        /// </summary>
        public static bool Buildable(Kind k) { return k == Crib || InRelease(k); }

        /// <summary>
        /// True when the slug is in Released or in NextRelease, both compared ordinally, so the
        /// case must match exactly. A null Slug, as on the three hand-written kinds, returns false
        /// before either set is consulted.
        /// </summary>
        public static bool InRelease(Kind k)
        {
            return k.Slug != null && (Released.Contains(k.Slug) || NextRelease.Contains(k.Slug));
        }

        /// <summary>
        /// Crib is listed in Groups as "timbercrib" although it has no Slug. Every other kind is
        /// looked up by its Slug, so Strongbox and Bin map to null and match no group.
        /// </summary>
        private static string GroupSlug(Kind k) { return k == Crib ? "timbercrib" : k.Slug; }

        /// <summary>
        /// Returns the Name of the first group whose slug list holds the kind. With no match,
        /// FirstOrDefault yields the default tuple, so the result is null rather than an exception.
        /// Any of the three shelves gives "Shelves", and Crib gives "Wood, ore and stone".
        /// </summary>
        public static string GroupOf(Kind k) { return Groups.FirstOrDefault(g => Array.IndexOf(g.Slugs, GroupSlug(k)) >= 0).Name; }

        // A kind's place in Groups, the catalogue order.
        private static int Rank(Kind k)
        {
            // n counts slugs across all groups in order, so the rank is one flat index. Timbercrib
            // is 0; metalrack is 4, after the four wood, ore and stone slugs; emergencyshelf is
            // 46, the last slug of all.
            int n = 0;
            foreach (var g in Groups)
            {
                foreach (string slug in g.Slugs)
                {
                    // The first match wins, so a slug listed in two groups would take its earlier
                    // position.
                    if (slug == GroupSlug(k))
                    {
                        return n;
                    }
                    n++;
                }
            }
            // A kind absent from every group ranks last. OrderBy is stable, so several such kinds,
            // or kinds sharing a rank like the three shelves, keep their order from the source
            // sequence.
            return int.MaxValue;
        }

        // The Kind a placed piece is, or null.
        public static Kind ByToken(string token)
        {
            // Cheap rejections before the scan: a null token, one shorter than ten characters, or
            // one not starting with '$'. Every token built here is '$' plus "piece_storehouse_"
            // plus a name, well past ten characters.
            if (token == null || token.Length < 10 || token[0] != '$') { return null; }
            // Linear scan of All in catalogue order; the first match wins. Only kinds in All can
            // be found. Strongbox, Bin and Stores entries outside Released and NextRelease return
            // null even though they carry tokens. Bin's token equals the orebin Store kind's,
            // whose prefab is set explicitly to the same name, so that token resolves to the Store
            // kind.
            for (int i = 0; i < All.Length; i++)
            {
                if (All[i].Token == token) { return All[i]; }
            }
            return null;
        }

        /// <summary>
        /// Hand-written kind with its own builder and the blackmetal chest as base; its section
        /// sorts first with "1 - ". It has no Slug, so InRelease rejects it, Rank puts it last and
        /// GroupOf returns null. It is also not part of All.
        /// </summary>
        public static readonly Kind Strongbox = new Kind
        {
            Title = "Hauler's Strongbox",
            Prefab = "piece_storehouse_strongbox",
            Token = "$piece_storehouse_strongbox",
            Base = "piece_chest_blackmetal",
            Section = "1 - Haulers Strongbox",
            DefaultRows = 8,
            DefaultRecipe = "BlackMetal:12,Iron:8,FineWood:20",
            DefaultStation = "forge",
            Build = StrongboxModel.Build,
        };

        /// <summary>
        /// Hand-written wood store in section "2 - ". Having no Slug, it reaches All, buildability
        /// and the "timbercrib" group only through the explicit Crib checks in Buildable, GroupSlug
        /// and the All initializer. Its Dress calls the crib model with true, the same Build and
        /// Dress pairing that Store sets up with BuildPiece.
        /// </summary>
        public static readonly Kind Crib = new Kind
        {
            Title = "Timber Crib",
            Prefab = "piece_storehouse_timbercrib",
            Token = "$piece_storehouse_timbercrib",
            Base = "piece_chest_wood",
            Section = "2 - Timber Crib",
            DefaultRows = 8,
            DefaultRecipe = "Wood:20,StorehouseBoard:10,BronzeNails:10",
            DefaultStation = "piece_workbench",
            DefaultAccepts = "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Frostwood,Root,WrithanRoots,BarkaBranch,StorehouseBoard",
            FilterLabel = "Wood only",
            Build = CribModel.Build,
            Dress = go => CribModel.Dress(go, true),
        };

        /// <summary>
        /// Hand-written kind in section "3 - " on the plain chest base. Its accept list is wider
        /// than the orebin Store kind's, adding stone, coal, crystal and bars to the ores and
        /// scrap. It is slug-less and outside All, so ByToken never returns it, and its token is
        /// the same as the orebin Store kind's.
        /// </summary>
        public static readonly Kind Bin = new Kind
        {
            Title = "Ore Bin",
            Prefab = "piece_storehouse_orebin",
            Token = "$piece_storehouse_orebin",
            Base = "piece_chest",
            Section = "3 - Ore Bin",
            DefaultRows = 6,
            DefaultRecipe = "Stone:30,Iron:6,Wood:10",
            DefaultStation = "piece_stonecutter",
            DefaultAccepts = "CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,GoldOre,CopperScrap,BronzeScrap,Stone,Flint,Coal,Obsidian,Crystal,Grausten,BlackMarble,SulfurStone,Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew,Gold",
            FilterLabel = "Ore, stone and metal only",
            Build = Kitbash.OreBin,
        };

        /// <summary>
        /// Characters that SectionSafe strips from titles. This field must stay above Stores,
        /// because static initializers run in textual order. Declared below it, the field would
        /// still be null when Store calls SectionSafe, and Array.IndexOf would throw during type
        /// initialization.
        /// </summary>
        private static readonly char[] notInSection = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>
        /// Per-slug lists of suffix strings, keyed ordinally by the same slugs as the Store kinds,
        /// including the arsenal kit slugs with their underscore part. Each list keeps the order
        /// written here. These are not the lists passed to Store as rounds: bombcrate has only
        /// "_r2" here but two entries in its Kind's Rounds.
        /// </summary>
        public static readonly Dictionary<string, string[]> ModelAlternates
            = new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["bombcrate"] = new[]
                {
                    "_r2",
                },
                ["fletcher"] = new[]
                {
                    "_r3ds", "_r3cs", "_r3s", "_r2",
                },
                ["ossuary"] = new[]
                {
                    "_r5", "_r3", "_r4",
                },
                ["weaponrack"] = new[]
                {
                    "_r3", "_r1",
                },
                ["weaponrackb"] = new[]
                {
                    "_r3", "_r1",
                },
                ["arsenal"] = new[] { "_r1" },
                ["arsenalb"] = new[] { "_r4", "_r3", "_r1" },
                ["utilitywall"] = new[] { "_r1" },
                ["utilityisland"] = new[] { "_r1" },
                ["armoryrail"] = new[] { "_r1" },
                ["armoryrail3"] = new[] { "_r1" },
                ["armoryisland"] = new[] { "_r2" },
                ["armorcoffer"] = new[] { "_r2", "_r1" },
                ["armorcabinet"] = new[] { "_r2", "_r1" },
                ["armory"] = new[] { "_r1" },
                ["armoryb"] = new[] { "_r2b", "_r1" },
                ["arsenalkit_shield"] = new[] { "_r3", "_r4" },
                ["arsenalkit_spine"] = new[] { "_r4" },
                ["arsenalkit_long"] = new[] { "_r5b", "_r4" },
                ["arrowtubes"] = new[] { "_r3" },
                ["coopersrow"] = new[]
                {
                    "_r10", "_r9",
                },
                ["coopersrowstack"] = new[] { "_r3", "_r2" },
            };

        /// <summary>
        /// Every generic kind, in source order. Store's positional tail is piece, prefab, display,
        /// planks, rounds, mirror, columns, heap, homes. So metalrackhalf's trailing true, 4 set
        /// Mirror and a 4-column grid (32 units, 8 rows). Metalpallet's false, 0, true sets Heap,
        /// and coopersrow's false, 0, false, true sets Homes. Entries whose slug is in neither
        /// Released nor NextRelease, such as trophyhall, arsenal, armory, utilitywall and
        /// utilityisland, stay in this array but are left out of All.
        /// </summary>
        public static readonly Kind[] Stores = new[]
        {
            Shown("Brewer's Cabinet", Store("meadrack", "Mead Rack",
                "A rack of shelves for bottles. Holds meads and potions only.", "Meads and potions only", ItemRules.Mead,
                "BarleyWine,BarleyWineBase,MeadBase*", 64, Placement.Normal, "StorehouseBoard:16,BronzeNails:10",
                "piece_workbench", null, null, false, 0, new[] { "_r3", "_r2" }, true)),
            Store("larder", "Larder Hutch", "A kitchen hutch for cooked food. Holds meals only.", "Meals only",
                ItemRules.Meal, "", 64, Placement.Normal, "StorehouseBoard:18,BronzeNails:12", "piece_workbench",
                null, null, true, 0, new[] { "_r6", "_r5", "_r4", "_r3", "_r2" }, true),
            Store("meatrack", "Meat Rack", "Hooks and bins for the day's catch. Holds meat and fish, raw or cooked, and the animal parts for food and meads.", "Meat and fish only", ItemRules.RawMeat,
                "RawMeat,DeerMeat,NeckTail,WolfMeat,LoxMeat,SerpentMeat,ChickenMeat,HareMeat,BugMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat,FishRaw,Bloodclot,Entrails",
                64, Placement.Normal, "Wood:12,StorehouseBoard:10,BronzeNails:10", "piece_workbench"),
            Store("rootbin", "Produce Crates", "Crates for what the farm and the forest give. Holds vegetables, mushrooms, berries, herbs, seeds and eggs only.",
                "Produce only", ItemRules.Plant,
                "Turnip,Onion,Carrot,Barley,Flax,Thistle,Dandelion,Fiddleheadfern,*Seeds,Mushroom*,*berries,Raspberry,Cloudberry,Acorn,AncientSeed,FirCone,FirConeFrost,PineCone,FreshSeaweed",
                72, Placement.Normal, "StorehouseBoard:14,BronzeNails:8", "piece_workbench", null, null, false, 0,
                new[] { "_r8", "_r7", "_r6", "_r5", "_r4", "_r3", "_r2" }),
            Store("orebin", "Ore Bin", "A timber bin for the mine's haul. Holds ore and scrap only. Stands on level ground or a floor.", "Ore and scrap only",
                ItemRules.Ore, "CopperOre,TinOre,IronScrap,IronOre,SilverOre,BlackMetalScrap,FlametalOre,FlametalOreNew,CopperScrap,BronzeScrap", 80, Placement.Ground,
                "Wood:12,StorehouseBoard:10,Stone:10,IronNails:8,Iron:4", "piece_workbench", null, "piece_storehouse_orebin"),
            Store("bunker", "Coal & Stone Bunker", "Three bays for loose heaps. Holds coal and stone only. Stands on level ground or a floor.", "Coal and stone only",
                ItemRules.StoneCoal, "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,SulfurStone,StoneRock,PungentPebbles,BFP_Clay,Ice,Crystal",
                90, Placement.Ground, "Wood:16,StorehouseBoard:12,IronNails:8,Iron:4", "piece_workbench"),
            Store("bunkeropen", "Open Coal & Stone Bunker", "The bunker without a load-bearing top: three open bays under a leaning back wall. Holds coal and stone only; nothing stacks on it.", "Coal and stone only",
                ItemRules.StoneCoal, "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,SulfurStone,StoneRock,PungentPebbles,BFP_Clay,Ice,Crystal",
                90, Placement.Ground, "Wood:14,StorehouseBoard:10,IronNails:6,Iron:2", "piece_workbench", null, null,
                false, 0, new[] { "_r1" }),
            Store("metalrack", "Metal Rack (tall)", "A tall timber rack for bars, iron-strapped. Holds metal bars only. Stacks.", "Metal bars only", ItemRules.Metal, "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew",
                64, Placement.Ground, "Wood:12,StorehouseBoard:12,IronNails:8,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r3", "_r2", "_r1" }, true),
            Store("metalrackhalf", "Metal Rack (tall, half)", "A tall timber rack for bars, half as wide. Holds metal bars only. Stacks.", "Metal bars only", ItemRules.Metal, "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew",
                32, Placement.Ground, "Wood:8,StorehouseBoard:8,IronNails:6,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }, true, 4),
            Store("metalracklow", "Metal Rack (low)", "A low timber rack for bars. Holds metal bars only. Stacks.", "Metal bars only", ItemRules.Metal, "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew",
                32, Placement.Ground, "Wood:8,StorehouseBoard:8,IronNails:6,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }, true),
            Store("metalracklowhalf", "Metal Rack (low, half)", "A low timber rack for bars, half as wide. Holds metal bars only. Stacks.", "Metal bars only", ItemRules.Metal, "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew",
                16, Placement.Ground, "Wood:4,StorehouseBoard:4,IronNails:4,Iron:1", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }, true, 4),
            Store("metalpallet", "Metal Pallet", "A low pallet for stacked bars. Holds metal bars only. Stacks.", "Metal bars only", ItemRules.Metal, "Copper,Tin,Bronze,Iron,Silver,BlackMetal,Flametal,FlametalNew",
                64, Placement.Ground, "Wood:16,StorehouseBoard:10,IronNails:8,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r4", "_r3", "_r2", "_r1" }, false, 0, true),
            Store("coopersrow", "Cooper's Row", "Barrels, pots and tubs for sticky goods: tar, resin, sap, guck, ooze and powder, one kind per vessel.", "Tar, resin, sap and goo only",
                null, "Tar,Resin,Sap,Guck,Ooze,RoyalJelly,Honey,CharcoalResin,OozeMork,HatefulBlood,Voidplasm,BlobVial,Ectoplasm,ProustitePowder",
                64, Placement.Ground, "Wood:10,StorehouseBoard:12,IronNails:6,Iron:2", "piece_workbench", null, null,
                false, 0, new[] { "_r11", "_r10", "_r9", "_r6", "_r5", "_r4", "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("coopersrowstack", "Stacking Cooper's Row", "Cooper's Row in a six-post frame under a plank deck: the same vessels, room above to pour, and another one stacks on top.", "Tar, resin, sap and goo only",
                null, "Tar,Resin,Sap,Guck,Ooze,RoyalJelly,Honey,CharcoalResin,OozeMork,HatefulBlood,Voidplasm,BlobVial,Ectoplasm,ProustitePowder",
                64, Placement.Ground, "Wood:16,StorehouseBoard:18,IronNails:10,Iron:4", "piece_workbench", null, null,
                false, 0, new[] { "_r4", "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("fletcher", "Fletcher's Barrels", "Barrels for arrows, tubs for bolts and a straw crate for bombs, one kind per holder.",
                "Arrows, bolts and bombs only", ItemRules.ArrowOrBolt,
                "Arrow*,Bolt*,Bomb*,VA*Arrow*,VA*arrow*,VA*Bolt*,VA*bolt*,TurretBolt*,Catapult_*,FireworksRocket_*,Sparkler",
                64, Placement.Ground, "StorehouseBoard:14,BronzeNails:10,LeatherScraps:4", "piece_workbench", null, null, false, 0,
                new[] { "_r3es", "_r3ds", "_r3cs", "_r3s", "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("treasure", "Treasure Hoard", "An iron-bound coffer heaped with coins and gold. Gems and jewellery go in the Jeweller's Casket. Open the inventory for any stored kinds without a display place.",
                "Coins and gold only", ItemRules.CoinOrGold, "Coins,AncientCoin,Gold",
                96, Placement.Ground, "StorehouseBoard:12,IronNails:8,Iron:4,DeerHide:2", "piece_workbench", null, null,
                false, 0, new[] { "_r2", "_r1" }, false, 0, false, true),
            Store("apothecary", "Apothecary Rack", "Jars, crocks, bags and baskets on a standing rack for the small things creatures leave behind, one kind per vessel.", "Creature parts only",
                null, "Feathers,Needle,GreydwarfEye,GiantBloodSack,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,Mandible,SerpentScale,BonemawSerpentScale,FreezeGland,MoleClaws",
                64, Placement.Normal, "StorehouseBoard:12,BronzeNails:8,LeatherScraps:2", "piece_workbench", null, null, false, 0,
                new[] { "_r3", "_r2", "_r1" }),
            Store("hiderack", "Hide Rack", "Hinged frames on an iron-banded post, one hide stretched in each, the folded hides piled in the bay below.", "Hides and leather only",
                null, "TrollHide,WolfPelt,LoxPelt,DeerHide,LeatherScraps,AskHide,ScaleHide,BjornHide,MooseHide,SealHide,Leatherstraps",
                64, Placement.Ground, "Wood:10,StorehouseBoard:12,BronzeNails:8,LeatherScraps:4", "piece_workbench", null, null,
                false, 0, new[] { "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("clothrack", "Cloth Rack", "A narrow rack for cloth and thread: linen, jute and Norn thread, one kind per bay.", "Cloth and thread only",
                null, "LinenThread,JuteRed,JuteBlue,NornThread,CandleWick",
                32, Placement.Normal, "StorehouseBoard:10,BronzeNails:6,LinenThread:2", "piece_workbench", null, null,
                false, 0, new[] { "_r2", "_r1" }, false, 4),
            Store("ossuary", "Ossuary Bin", "A stone-footed bin for bones: fragments, charred and withered bones, skulls and antlers, one kind per bay.", "Bones only",
                null, "BoneFragments,CharredBone,WitheredBone,Charredskull,HardAntler,AsksvinCarrionSkull,BonemawSerpentTooth,AsksvinCarrionNeck,AsksvinCarrionPelvic,AsksvinCarrionRibcage,UndeadBjornRibcage,LargeBone,GhostSkull",
                128, Placement.Ground, "Wood:12,StorehouseBoard:10,Stone:16,IronNails:6,Iron:2", "piece_workbench", null, null,
                false, 0, new[] { "_r5b", "_r5", "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("arrowtubes", "Arrow Tubes", "A stepped stand of tubes, one per kind of arrow, each with its painted band; bundles packed tight.", "Arrows only",
                ItemRules.Arrow, "Arrow*,VA*Arrow*,VA*arrow*", 80, Placement.Ground, "Wood:12,StorehouseBoard:14,BronzeNails:10,LeatherScraps:4", "piece_workbench",
                null, null, false, 0, new[] { "_r4", "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("bolttubs", "Bolt Crate", "A stepped crate of square cells for handheld crossbow bolts, one kind per cell. Siege ammunition needs its own fitted storage.", "Crossbow bolts only",
                ItemRules.Bolt, "Bolt*,VA*Bolt*,VA*bolt*", 64, Placement.Ground, "Wood:10,StorehouseBoard:12,IronNails:8", "piece_workbench", null, null,
                false, 0, new[] { "_r3", "_r2", "_r1" }, false, 0, false, true),
            Store("bombcrate", "Bomb Crate", "A compact stepped crate of straw-bedded trays, one kind of bomb per tray, a reserve tier at the back and a bucket of sand at hand.", "Bombs only",
                null, "Bomb*", 64, Placement.Ground, "StorehouseBoard:14,IronNails:8,Iron:2", "piece_workbench", null, null,
                false, 0, new[] { "_r3", "_r2" }, false, 0, false, true),
            Shown("Tall Apothecary Rack", Store("apothecarytall", "Tall Apothecary Rack", "The Apothecary Rack two metres wide and as tall as a metal rack: forty places, each vessel following what it holds.",
                "Creature parts only", null, "Feathers,Needle,GreydwarfEye,GiantBloodSack,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,Mandible,SerpentScale,BonemawSerpentScale,FreezeGland,MoleClaws",
                64, Placement.Normal, "StorehouseBoard:16,BronzeNails:10,LeatherScraps:2", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" })),
            Store("pantry", "Pantry Dresser", "A cook's dry reserve for flour, spices, herbs and processed ingredients. Genuine uncooked dishes are optional stock; prepared meals belong in the Larder.",
                "Dry cooking ingredients and uncooked food only", null,
                "SpiceForests,SpicePlains,SpiceMountains,SpiceOceans,SpiceMistlands,SpiceDeepNorth,SpiceAshlands,BarleyFlour,OatFlour,BreadDough,FragrantBundle,FeastAshlands_Material,FeastBlackforest_Material,FeastDeepNorth_Material,FeastMeadows_Material,FeastMistlands_Material,FeastMountains_Material,FeastOceans_Material,FeastPlains_Material,FeastSwamps_Material,BakedPoteitrUncooked,FishAndBreadUncooked,HoneyGlazedChickenUncooked,KaleChipsUncooked,LoxPieUncooked,MagicallyStuffedShroomUncooked,MeatPlatterUncooked,MisthareSupremeUncooked,OvenPancakeUncooked,PiquantPieUncooked,RoastedCrustPieUncooked,VikingCupcakeUncooked",
                80, Placement.Normal, "StorehouseBoard:16,BronzeNails:10", "piece_workbench", null, null, false, 0,
                new[] { "_r4", "_r2", "_r1" }),
            Store("smithdrawers", "Smith's Drawers", "A chest of timber drawers pulled half open: nails, chain, rings, springs, axe heads and the smith's odds and ends.", "Smithing parts only",
                null, "BronzeNails,IronNails,Chain,BarrelRings,MechanicalSpring,AxeHead1,AxeHead2,ScytheHandle,CeramicPlate,CharredCogwheel,SharpeningStone,BellFragment",
                64, Placement.Normal, "StorehouseBoard:12,Iron:4,IronNails:10", "piece_workbench", null, null,
                false, 0, new[] { "_r2", "_r1" }, false, 0, false, true),
            Store("jeweller", "Jeweller's Casket", "A casket of lined trays for gems and jewellery, one kind per tray. Coins and gold go in the Treasure Hoard; open the inventory for stored kinds without a place.",
                "Gems and jewellery only", ItemRules.Jewel, "Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,SilverNecklace,CrownJewel,Pot_Shard*",
                64, Placement.Normal, "StorehouseBoard:8,IronNails:6,LinenThread:4", "piece_workbench", null, null,
                false, 0, new[] { "_r2", "_r1" }, false, 0, false, true),
            Store("embercabinet", "Ember Cabinet", "An iron lantern cabinet with a niche for each glowing thing: wisps, cores, embers, orbs and glow worms.", "Glowing things only",
                ItemRules.ArcaneCore, "Wisp,GlowWorm,FaderEmber,MemorialCoal,MoltenCore,BlackCore,FrostCore,ShieldCore,OrbFrostFire,OrbThunderBlood,SurtlingCore,FrozenFuel,Thunderstone,Eitr,DragonTear",
                64, Placement.Normal, "StorehouseBoard:8,Iron:6,IronNails:6", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }, false, 0, false, true),
            Shown("Trophy Hall (80, first)", Store("trophyhall", "Trophy Hall", "A free-standing wall of boards, one trophy mounted on each.", "Trophies only",
                item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy, "Trophy*", 80, Placement.Normal,
                "Wood:20,StorehouseBoard:24,IronNails:12", "piece_workbench", null, null, true, 0,
                new[] { "_r3", "_r2", "_r1" }, true, 10)),
            Shown("Trophy Hall", Store("trophyhall13x5", "Trophy Hall 13x5", "A long wall of boards, one trophy mounted on each, the bosses' too.", "Trophies only",
                item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy, "Trophy*", 65, Placement.Normal,
                "Wood:18,StorehouseBoard:22,IronNails:11", "piece_workbench", null, null, true, 0,
                new[] { "_r1" }, true, 13)),
            Store("trophyhall10x7", "Tall Trophy Hall", "A tall wall of boards, one trophy mounted on each, the bosses' too.", "Trophies only",
                item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy, "Trophy*", 70, Placement.Normal,
                "Wood:18,StorehouseBoard:24,IronNails:12", "piece_workbench", null, null, true, 0,
                new[] { "_r1" }, true, 10),
            Store("armorcoffer", "Armor Coffer", "An open reserve coffer for armor: helmets in their trays, chest, legs and capes folded in piles. Shows every piece it holds.", "Armor and trinkets only",
                EquipRules.Armor, "", 64, Placement.Normal, "StorehouseBoard:16,IronNails:10,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r3", "_r2", "_r1" }),
            Store("armorcabinet", "Armor Cabinet", "A tall coffer cabinet for armor: helmets in cubbies, the rest folded in piles. Shows every piece it holds.", "Armor and trinkets only",
                EquipRules.Armor, "", 64, Placement.Normal, "StorehouseBoard:20,IronNails:12,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r3", "_r2", "_r1" }),
            Store("weaponrack", "Weapon Rack A", "A narrow rack for eight one-handed weapons at their true size. Put several side by side.", "One-handed weapons only",
                EquipRules.RackWeapon, "", 8, Placement.Normal, "StorehouseBoard:6,IronNails:4", "piece_workbench", null, null, false, 0,
                new[] { "_r4", "_r3", "_r2", "_r1" }),
            Store("weaponrackb", "Weapon Rack B", "The narrow weapon rack in a second build: eight one-handed weapons at their true size.", "One-handed weapons only",
                EquipRules.RackWeapon, "", 8, Placement.Normal, "StorehouseBoard:6,IronNails:4", "piece_workbench", null, null, false, 0,
                new[] { "_r4", "_r3", "_r2", "_r1" }),
            Store("arsenal", "Arsenal A", "Weapons and shields: one-handed and long weapons, bows, reserve shields edge-on and the best shield on show.", "Weapons, tools and shields only",
                EquipRules.Arsenal, "", 64, Placement.Normal, "StorehouseBoard:16,IronNails:10,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }),
            Shown("Arsenal", Store("arsenalb", "Arsenal B", "Weapons, bows, reserve shields edge-on and the best shield on show.", "Weapons, tools and shields only",
                EquipRules.Arsenal, "", 32, Placement.Normal, "StorehouseBoard:18,IronNails:10,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r6", "_r4", "_r3", "_r2", "_r1" })),
            Store("arsenalkit_spine", "Arsenal Spine", "A trestle spine with arms on both faces: swords, knives, axes and maces hung by their heads in three tiers. Shield troughs snap to its sides, the long and bow racks to its ends.",
                "One-handed swords, knives, axes and maces only", EquipRules.KitSpine, "", 56, Placement.Normal, "StorehouseBoard:20,IronNails:12,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r5", "_r4" }),
            Store("arsenalkit_shield", "Arsenal Shield Trough", "A low trough with a high back: shields lean in their own heel slots, the largest in the turned end bay. Snaps to a side of the Arsenal Spine.",
                "Shields only", EquipRules.KitShield, "", 10, Placement.Normal, "StorehouseBoard:12,IronNails:8", "piece_workbench", null, null, false, 0,
                new[] { "_r3b", "_r3", "_r4" }, false, 5),
            Store("arsenalkit_long", "Arsenal Long Rack", "A straw-filled box with an upper guide: spears, atgeirs, sledges, battleaxes and greatswords standing upright. Snaps to an end of the Arsenal Spine.",
                "Spears and two-handed weapons only", EquipRules.KitLong, "", 12, Placement.Normal, "StorehouseBoard:12,IronNails:8", "piece_workbench", null, null, false, 0,
                new[] { "_r5c", "_r5b", "_r5", "_r4" }, false, 6),
            Store("arsenalkit_bow", "Arsenal Bow Rack", "An A-frame end cap: six bows in skinny slots and two crossbows across their pegs. Snaps to an end of the Arsenal Spine.",
                "Bows and crossbows only", EquipRules.KitBow, "", 8, Placement.Normal, "StorehouseBoard:8,IronNails:6", "piece_workbench", null, null, false, 0,
                new[] { "_r4", "_r5" }),
            Store("armory", "Armory A", "Armor, weapons and shields together: armor folded in the coffer, weapons racked, the best shield on show.", "Armor, weapons and shields only",
                EquipRules.Combined, "", 64, Placement.Normal, "StorehouseBoard:24,IronNails:14,Iron:6", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }),
            Shown("Armory", Store("armoryb", "Armory B", "Reachable from both sides: armor, weapons and shields together.", "Armor, weapons and shields only",
                EquipRules.Combined, "", 64, Placement.Normal, "StorehouseBoard:24,IronNails:14,Iron:6", "piece_workbench", null, null, false, 0,
                new[] { "_r2c", "_r2b", "_r2", "_r1" })),
            Store("armoryrail", "Armory Rail", "A rail of carved wooden mannequins, each wearing a full set of armor with its cape, weapon and shield, ready to grab.", "Armor, one-handed weapons and shields only",
                EquipRules.Mannequin, "", 36, Placement.Normal, "StorehouseBoard:18,IronNails:10,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r3b", "_r3", "_r1" }, false, 6),
            Store("armoryisland", "Armory Island", "A two-sided island of carved wooden mannequins, each wearing a full set of armor with its cape, weapon and shield.", "Armor, one-handed weapons and shields only",
                EquipRules.Mannequin, "", 36, Placement.Normal, "StorehouseBoard:20,IronNails:12,Iron:4", "piece_workbench", null, null, false, 0,
                new[] { "_r3", "_r2", "_r1" }, false, 6),
            Store("armoryrail3", "Short Armory Rail", "A short rail of three carved wooden mannequins, each wearing a full set of armor with its cape, weapon and shield.", "Armor, one-handed weapons and shields only",
                EquipRules.Mannequin, "", 18, Placement.Normal, "StorehouseBoard:10,IronNails:6,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r3b", "_r3", "_r1" }, false, 3),
            Store("armorstand", "Armor Stand", "A carved wooden mannequin on its own deck, wearing a full set of armor with its cape, weapon and shield.", "Armor, one-handed weapons and shields only",
                EquipRules.Mannequin, "", 6, Placement.Normal, "StorehouseBoard:5,IronNails:3,Iron:1", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }, false, 1),
            Store("armorstandopen", "Armor Stand, open",
                "A carved wooden mannequin on its own open deck, without the back rail, wearing a full set of armor with its cape, weapon and shield. Snaps to other stands and the armory rails.", "Armor, one-handed weapons and shields only",
                EquipRules.Mannequin, "", 6, Placement.Normal, "StorehouseBoard:5,IronNails:3,Iron:1", "piece_workbench", null, null,
                false, 0, new[] { "_r2" }, false, 1),
            Store("utilitywall", "Utility Wall", "Shelves and sockets for tools, belts and wearables, trinkets, and a saddle on the deep bay floor.", "Tools, utility items, trinkets and saddles only",
                EquipRules.Utility, "Saddle*", 64, Placement.Normal, "StorehouseBoard:14,IronNails:8,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }),
            Store("utilityisland", "Utility Island", "A low island table for tools, wearables, trinkets and two saddles on its top.", "Tools, utility items, trinkets and saddles only",
                EquipRules.Utility, "Saddle*", 64, Placement.Normal, "StorehouseBoard:12,IronNails:8,Iron:2", "piece_workbench", null, null, false, 0,
                new[] { "_r2", "_r1" }),
            Shelf(1, "StorehouseBoard:5,BronzeNails:4"), Shelf(2, "StorehouseBoard:10,BronzeNails:8"), Shelf(3, "StorehouseBoard:15,BronzeNails:12"),
        };

        /// <summary>
        /// Slugs counted as released; together with NextRelease they decide InRelease and so what
        /// enters All. "emergencyshelf" covers all three shelf widths at once because they share
        /// the slug. The comparison is ordinal, so each entry must match its Store slug character
        /// for character.
        /// </summary>
        public static readonly HashSet<string> Released = new HashSet<string>(StringComparer.Ordinal)
        {
            "meadrack","larder", "meatrack", "rootbin", "orebin", "bunker", "bunkeropen", "metalrack", "metalrackhalf", "metalracklow",
            "metalracklowhalf", "metalpallet", "coopersrow", "coopersrowstack", "fletcher", "treasure", "apothecary", "hiderack", "clothrack", "ossuary", "emergencyshelf",
        };

        /// <summary>
        /// InRelease treats this set exactly like Released: a slug in either set is buildable and
        /// appears in All. Moving a slug from one set to the other changes nothing that this class
        /// computes.
        /// </summary>
        public static readonly HashSet<string> NextRelease = new HashSet<string>(StringComparer.Ordinal)
        {
            "armoryrail", "armoryrail3", "armoryisland", "armorstand", "weaponrack", "weaponrackb", "bolttubs", "bombcrate",
            "arrowtubes", "apothecarytall", "arsenalb", "armoryb", "embercabinet", "pantry", "smithdrawers", "jeweller",
            "trophyhall13x5", "trophyhall10x7", "arsenalkit_spine", "arsenalkit_shield", "arsenalkit_long", "arsenalkit_bow",
            "armorstandopen", "armorcoffer", "armorcabinet",
        };

        /// <summary>
        /// Catalogue order and grouping. Rank flattens the slug lists into one index, so reordering
        /// groups or slugs here reorders All. GroupOf returns the first group naming a slug. Crib
        /// appears as "timbercrib" via GroupSlug, and a kind missing from every list sorts last
        /// with a null group.
        /// </summary>
        public static readonly (string Name, string[] Slugs)[] Groups =
        {
            ("Wood, ore and stone", new[] { "timbercrib", "orebin", "bunker", "bunkeropen" }),
            ("Metal", new[] { "metalrack", "metalrackhalf", "metalracklow", "metalracklowhalf", "metalpallet" }),
            ("Kitchen", new[] { "meadrack", "larder", "meatrack", "rootbin", "pantry" }),
            ("Crafting goods", new[] { "coopersrow", "coopersrowstack", "apothecary", "apothecarytall", "hiderack", "clothrack", "ossuary", "smithdrawers", "embercabinet" }),
            ("Ammunition", new[] { "fletcher", "arrowtubes", "bolttubs", "bombcrate" }),
            ("Weapons", new[] { "weaponrack", "weaponrackb", "arsenalb", "arsenalkit_spine", "arsenalkit_shield", "arsenalkit_long", "arsenalkit_bow" }),
            ("Armor", new[] { "armoryrail", "armoryrail3", "armoryisland", "armorstand", "armorstandopen", "armorcabinet", "armorcoffer", "armoryb" }),
            ("Trophies", new[] { "trophyhall13x5", "trophyhall10x7" }),
            ("Valuables", new[] { "treasure", "jeweller" }),
            ("Shelves", new[] { "emergencyshelf" }),
        };

        /// <summary>
        /// Crib first, then the in-release Stores, sorted by Rank. Because OrderBy is stable, equal
        /// ranks keep this sequence, so the three shelves stay in the order 1, 2, 3 planks. The
        /// field is declared last because it reads Crib, Stores, Released, NextRelease and Groups
        /// during static initialization. Declared higher, one of those would still be null, and
        /// Where, InRelease or Rank would throw.
        /// </summary>
        public static readonly Kind[] All = new[] { Crib }.Concat(Stores.Where(InRelease)).OrderBy(Rank).ToArray();
    }
}
