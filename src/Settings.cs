/*
 * Declares the mod's BepInEx settings, binds them, carries them across changes of their defaults,
 * and applies the recipe and station settings to the pieces. Bind must run first. It binds the
 * performance settings, then for each store kind in Kinds.All its rows, item size, glass colour,
 * model, recipe, station and accepted names, then the skin, interface, trophy size and debug
 * settings. Every entry goes through Safe, which files it under a config manager category and
 * falls back to an unsaved file if binding throws. MigrateRows and MigrateAccepts compare each
 * value with the default recorded in a separate defaults file at the last start. This replaces an
 * untouched old default and keeps a player's edit. ApplyToPieces later turns the bound Recipe and
 * Crafting station values into each kind's Piece fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse;

internal static class Settings
{
    /// <summary>
    /// These entries stay null until Bind or one of its helpers assigns them, so code that reads
    /// them earlier gets null.
    /// </summary>
    public static ConfigEntry<bool> DumpPrefabs;
    public static ConfigEntry<bool> LiveModels;
    public static ConfigEntry<bool> MatteFrames;
    public static ConfigEntry<bool> ShowLoadedLine;
    /// <summary>
    /// Filled by Bind with one entry per name in TrophyKinds, keyed by that prefab name with
    /// case-sensitive matching.
    /// </summary>
    public static readonly Dictionary<string, ConfigEntry<float>> TrophyScale = new(StringComparer.Ordinal);
    /// <summary>
    /// Trophy prefab names, one setting each under the trophy sizes section. The comma split yields
    /// one name per entry.
    /// </summary>
    internal static readonly string[] TrophyKinds =
        "TrophyAbomination,TrophyAsksvin,TrophyBarka,TrophyBjorn,TrophyBjornUndead,TrophyBlob,TrophyBlob_Frost,TrophyBlob_Lava,TrophyBlob_Morkhalla,TrophyBoar,TrophyBonemass,TrophyBonemawSerpent,TrophyCharredArcher,TrophyCharredMage,TrophyCharredMelee,TrophyCultist,TrophyCultist_Hildir,TrophyDeathsquito,TrophyDeer,TrophyDeerWhite,TrophyDragonQueen,TrophyDraugr,TrophyDraugrElite,TrophyDraugrFem,TrophyDvergr,TrophyEikthyr,TrophyElaking,TrophyFader,TrophyFallenValkyrie,TrophyFenring,TrophyForestTroll,TrophyFrostTroll,TrophyGhost,TrophyGjall,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinBruteBrosBrute,TrophyGoblinBruteBrosShaman,TrophyGoblinKing,TrophyGoblinShaman,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophyGrowth,TrophyHare,TrophyHatchling,TrophyJotunWarrior,TrophyJotunWitch,TrophyKvastur,TrophyLeech,TrophyLox,TrophyMole,TrophyMoose,TrophyMorgen,TrophyNeck,TrophySGolem,TrophySeal,TrophySeeker,TrophySeekerBrute,TrophySeekerQueen,TrophySerpent,TrophySkeleton,TrophySkeletonHildir,TrophySkeletonPoison,TrophySurtling,TrophyTheElder,TrophyTick,TrophyUlv,TrophyVolture,TrophyWolf,TrophyWraith,TrophyWrithan".Split(',');
    /// <summary>
    /// Starting sizes for the trophy settings. A name in TrophyKinds that is missing here, such as
    /// TrophyBlob, gets 1.
    /// </summary>
    private static readonly Dictionary<string, float> TrophyDefaults = new(StringComparer.Ordinal)
    {
        ["TrophyAbomination"] = 1.25f, ["TrophyAsksvin"] = 1.1f, ["TrophyBarka"] = 1.5f, ["TrophyBjorn"] = 1.5f, ["TrophyBjornUndead"] = 1.5f,
        ["TrophyBlob_Frost"] = 0.9f, ["TrophyBlob_Lava"] = 0.9f, ["TrophyBlob_Morkhalla"] = 0.9f, ["TrophyBoar"] = 1.3f, ["TrophyBonemawSerpent"] = 1.2f,
        ["TrophyDeathsquito"] = 2.0f, ["TrophyDeer"] = 2.3f, ["TrophyDeerWhite"] = 2.3f, ["TrophyDragonQueen"] = 2.65f, ["TrophyDraugr"] = 1.5f,
        ["TrophyDraugrElite"] = 1.5f, ["TrophyDraugrFem"] = 1.5f, ["TrophyEikthyr"] = 3.0f, ["TrophyElaking"] = 1.4f, ["TrophyFader"] = 1.5f,
        ["TrophyFallenValkyrie"] = 1.2f, ["TrophyFenring"] = 1.4f, ["TrophyGjall"] = 1.7f, ["TrophyGoblinKing"] = 1.25f, ["TrophyGoblinShaman"] = 1.35f,
        ["TrophyGreydwarf"] = 1.15f, ["TrophyGreydwarfBrute"] = 1.15f, ["TrophyGreydwarfShaman"] = 1.65f, ["TrophyHare"] = 0.8f, ["TrophyHatchling"] = 1.7f,
        ["TrophyJotunWarrior"] = 1.6f, ["TrophyJotunWitch"] = 1.3f, ["TrophyKvastur"] = 1.35f, ["TrophyLeech"] = 0.95f, ["TrophyLox"] = 1.7f,
        ["TrophyMoose"] = 2.1f, ["TrophyMorgen"] = 0.9f, ["TrophyNeck"] = 1.1f, ["TrophySGolem"] = 1.3f, ["TrophySeal"] = 1.25f,
        ["TrophySeeker"] = 1.15f, ["TrophySeekerBrute"] = 1.7f, ["TrophySeekerQueen"] = 1.85f, ["TrophySerpent"] = 1.7f, ["TrophySkeleton"] = 0.8f,
        ["TrophySkeletonHildir"] = 0.85f, ["TrophySkeletonPoison"] = 0.9f, ["TrophySurtling"] = 0.6f, ["TrophyTheElder"] = 2.35f, ["TrophyTick"] = 0.75f,
        ["TrophyUlv"] = 2.6f, ["TrophyVolture"] = 1.9f, ["TrophyWolf"] = 0.94f,
    };
    /// <summary>
    /// Trophy prefabs that always count as bosses, whatever Other boss trophies holds.
    /// </summary>
    private static readonly HashSet<string> GameBosses = new(StringComparer.Ordinal)
    {
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader",
    };
    public static ConfigEntry<string> ExtraBosses;
    /// <summary>
    /// Case-sensitive after trimming each comma-separated name, so " TrophyX " matches TrophyX but
    /// trophyx does not. Before Bind sets ExtraBosses, only GameBosses counts.
    /// </summary>
    public static bool IsBossTrophy(string prefab) => GameBosses.Contains(prefab) || ((ExtraBosses?.Value) is { Length: > 0 } list && list.Split(',').Any(x => string.Equals(x.Trim(), prefab, StringComparison.Ordinal)));

    public static ConfigEntry<bool> ShowContents;
    public static ConfigEntry<bool> ContentsShadows;
    public static ConfigEntry<bool> Instancing;
    public static ConfigEntry<bool> PerfLog;
    public static ConfigEntry<bool> PerfOverlay;
    public static ConfigEntry<bool> ManyKindBoards;
    public static ConfigEntry<bool> ContentsInShade;
    public static ConfigEntry<bool> PlacementCheck;
    public static ConfigEntry<float> MannequinTurn;
    public static ConfigEntry<float> ContentsDistance;
    public static ConfigEntry<int> MaxTrisPerStack;
    public static ConfigEntry<float> FarContents;

    /// <summary>
    /// Earlier default Accepts strings, listed per section. MigrateAccepts uses them only when the
    /// defaults file has no record for a section; a value that matches one of them as a name set is
    /// treated as untouched.
    /// </summary>
    internal static readonly Dictionary<string, string[]> PastAccepts = new()
    {
        ["2 - Timber Crib"] = ["Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Frostwood,StorehouseBoard,Root,WrithanRoots,BarkaBranch", "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood,Blackwood,Frostwood"],
        ["4 - Apothecary Rack"] = ["Feathers,Needle,GreydwarfEye,GiantBloodSack,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale", "Feathers,Needle,GreydwarfEye,RoyalJelly,GiantBloodSack,Ectoplasm,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,SurtlingCore,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale"],
        ["4 - Cloth Rack"] = ["LinenThread,JuteRed,JuteBlue,NornThread"],
        ["4 - Coal & Stone Bunker"] = ["Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,SulfurStone,StoneRock,PungentPebbles,BFP_Clay,Ice", "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,Crystal,SulfurStone,StoneRock,PungentPebbles,Thunderstone,BFP_Clay,FrozenFuel,Ice", "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,Crystal"],
        ["4 - Coopers Row"] = ["Tar,Resin,Sap,Guck,Eitr,Ooze,RoyalJelly,Honey,CharcoalResin,OozeMork,HatefulBlood,Voidplasm,BlobVial,Ectoplasm", "Tar,Resin,Sap,Guck,Eitr,Ooze"],
        ["4 - Ember Cabinet"] = ["Wisp,GlowWorm,FaderEmber,MemorialCoal,MoltenCore,BlackCore,FrostCore,ShieldCore,OrbFrostFire,OrbThunderBlood,SurtlingCore,FrozenFuel,Thunderstone,Crystal", "Wisp,GlowWorm,FaderEmber,MemorialCoal,MoltenCore,BlackCore,FrostCore,ShieldCore,OrbFrostFire,OrbThunderBlood,SurtlingCore,FrozenFuel,Thunderstone", "Wisp,GlowWorm,FaderEmber,MemorialCoal,MoltenCore,BlackCore,FrostCore,ShieldCore,OrbFrostFire,OrbThunderBlood,SurtlingCore"],
        ["4 - Fletchers Barrels"] = ["Arrow*,Bolt*,Bomb*,Dynamite"],
        ["4 - Jewellers Casket"] = ["Coins,Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,AncientCoin,SilverNecklace,CrownJewel,Pot_Shard*"],
        ["4 - Mead Rack"] = ["BarleyWine,MeadBase*"],
        ["4 - Open Coal & Stone Bunker"] = ["Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,SulfurStone,StoneRock,PungentPebbles,BFP_Clay,Ice", "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,Crystal,SulfurStone,StoneRock,PungentPebbles,Thunderstone,BFP_Clay,FrozenFuel,Ice", "Coal,Stone,Flint,Grausten,BlackMarble,Obsidian,Crystal"],
        ["4 - Ossuary Bin"] = ["BoneFragments,CharredBone,WitheredBone,Charredskull,HardAntler,AsksvinCarrionSkull,BonemawSerpentTooth"],
        ["4 - Produce Crates"] = ["Turnip,Onion,Carrot,Barley,Flax,Thistle,Dandelion,Fiddleheadfern,*Seeds,Mushroom*,*berries,Raspberry,Cloudberry"],
        ["4 - Stacking Coopers Row"] = ["Tar,Resin,Sap,Guck,Eitr,Ooze,RoyalJelly,Honey,CharcoalResin,OozeMork,HatefulBlood,Voidplasm,BlobVial,Ectoplasm", "Tar,Resin,Sap,Guck,Eitr,Ooze"],
        ["4 - Tall Apothecary Rack"] = ["Feathers,Needle,GreydwarfEye,GiantBloodSack,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale"],
        ["4 - Treasure Hoard"] = ["Coins,Amber,Ruby,AmberPearl"],
    };

    /// <summary>
    /// Further values that MigrateAccepts treats exactly like the entries of PastAccepts. The two
    /// lists are joined per section.
    /// </summary>
    internal static readonly Dictionary<string, string[]> TestAccepts = new()
    {
        ["4 - Treasure Hoard"] = ["Coins,Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,AncientCoin,SilverNecklace,CrownJewel,Pot_Shard*"],
        ["4 - Jewellers Casket"] = ["Amber,Ruby,AmberPearl,GemstoneBlue,GemstoneGreen,GemstoneRed,AncientGemstone*,AncientCoin,SilverNecklace,CrownJewel,Pot_Shard*"],
        ["4 - Apothecary Rack"] = ["Feathers,Needle,GreydwarfEye,GiantBloodSack,Ectoplasm,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,SurtlingCore,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale", "Feathers,Needle,GreydwarfEye,GiantBloodSack,Ectoplasm,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale"],
        ["4 - Tall Apothecary Rack"] = ["Feathers,Needle,GreydwarfEye,GiantBloodSack,Ectoplasm,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,SurtlingCore,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale", "Feathers,Needle,GreydwarfEye,GiantBloodSack,Ectoplasm,AskBladder,WolfFang,Carapace,WolfHairBundle,ElakingHairBundle,Chitin,CelestialFeather,MooseSinew,BjornPaw,WolfClaw,MorgenHeart,Bilebag,MorgenSinew,DragonTear,Mandible,SerpentScale,BonemawSerpentScale"],
    };

    /// <summary>
    /// Earlier default row counts per section. MigrateRows reads these only when the defaults file
    /// holds no parsable record, for example 4 for the Treasure Hoard.
    /// </summary>
    internal static readonly Dictionary<string, int[]> PastRows = new()
    {
        ["4 - Apothecary Rack"] = [4], ["4 - Armory Island"] = [8], ["4 - Armory Rail"] = [5, 8], ["4 - Arsenal B"] = [8], ["4 - Bomb Crate"] = [5],
        ["4 - Coopers Row"] = [4], ["4 - Fletchers Barrels"] = [4], ["4 - Hide Rack"] = [4], ["4 - Larder Hutch"] = [9], ["4 - Meat Rack"] = [10],
        ["4 - Ossuary Bin"] = [4], ["4 - Short Armory Rail"] = [3], ["4 - Treasure Hoard"] = [4],
    };

    /// <summary>
    /// Slugs whose rows MigrateRows may lower to a smaller new default. Every other slug keeps its
    /// larger old row count.
    /// </summary>
    private static readonly HashSet<string> Shrunk = new(StringComparer.Ordinal) { "arsenalb" };

    /// <summary>
    /// Created lazily by Seen on first use, holding one recorded default per section and key.
    /// </summary>
    private static ConfigFile seen;
    /// <summary>
    /// Created only after the first bind failure. Both saving on creation and SaveOnConfigSet are
    /// off, so its values last for the session only.
    /// </summary>
    private static ConfigFile fallback;
    /// <summary>
    /// Counts every call to InF1 across all sections, giving each entry a lower Order than the one
    /// bound before it.
    /// </summary>
    private static int bound;

    /// <summary>
    /// Maps a section name, after its "N - " prefix is removed, to the config manager category it
    /// is shown under.
    /// </summary>
    private static readonly Dictionary<string, string> F1Names = new(StringComparer.Ordinal)
    {
        ["Performance (dev)"] = "General", ["Shelf"] = "Shelves",
    };

    /// <summary>
    /// A slug on the left takes the Item size and Glass colour entries of the slug on the right,
    /// and binds none of its own.
    /// </summary>
    private static readonly Dictionary<string, string> LookOf = new(StringComparer.Ordinal)
    {
        ["coopersrowstack"] = "coopersrow", ["apothecarytall"] = "apothecary",
    };

    public static ConfigEntry<bool> StoreInTooltip;
    public static ConfigEntry<TooltipStyles> TooltipStyle;
    public static ConfigEntry<string> TooltipFormat;
    public enum TooltipStyles { Sentence, Short, Custom }

    public static ConfigEntry<string> ModelFolder;
    public static ConfigEntry<bool> SkinChests;
    public static ConfigEntry<KeyboardShortcut> SkinKey;

    public static ConfigEntry<float> DisplaySize;
    public static ConfigEntry<int> SlotsPerPlank;

    /// <summary>
    /// Returns the entry that records the last default seen for this kind's key. Its empty default
    /// means nothing has been recorded yet.
    /// </summary>
    private static ConfigEntry<string> Seen(Kind k, string key)
    {
        seen ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "com.joostdrasavan.storehouse.defaults.cfg"), true);
        return seen.Bind(k.Section, key, "", "The default Storehouse last met here; it tells an edit from an old default. Leave it be.");
    }

    /// <summary>
    /// Runs once per start for each kind. It overwrites the recorded default straight away, so the
    /// next start sees the current default and migrates nothing until that default changes again.
    /// </summary>
    private static void MigrateRows(Kind k)
    {
        // Kinds without a Rows entry, such as those with planks, mannequin kinds and typed-slot
        // kinds, have nothing to migrate.
        if (k.Rows == null) return;
        var seenDefault = Seen(k, "Rows");
        var before = seenDefault.Value;
        seenDefault.Value = k.DefaultRows.ToString();
        // A value that already equals the current default needs no change, whatever was recorded
        // before.
        if (k.Rows.Value == k.DefaultRows) return;
        var rows = k.Rows.Value;
        var known = int.TryParse(before, out var old);
        // The recorded default equals the current one, so the default has not changed and a
        // differing value is the player's own. It is kept without a log line.
        if (known && old == k.DefaultRows) return;
        // The value counts as an untouched old default if it equals the recorded default. With no
        // parsable record, it counts if it appears in PastRows for this section. Example: recorded
        // "4", Rows 4 and default 6 give known, old 4 equals rows, and the branch is taken.
        if (known ? old == rows : PastRows.TryGetValue(k.Section, out var past) && past.Contains(rows))
        {
            // Growing is always applied. Shrinking is applied only for slugs in Shrunk, since
            // fewer rows would put items out of reach. In the example, 6 > 4, so Rows becomes 6.
            if (k.DefaultRows > rows || Shrunk.Contains(k.Slug))
            {
                k.Rows.Value = k.DefaultRows;
                // The suffix about placed chests appears only when the new default is lower, which
                // only a Shrunk slug reaches.
                Plugin.Log.LogInfo($"Storehouse: {k.Title} Rows {rows} -> {k.DefaultRows}, the 0.8.8 default" + (k.DefaultRows < rows ? "; placed ones keep their rows until what they hold fits." : "."));
                return;
            }
            Plugin.Log.LogWarning($"Storehouse: {k.Title} Rows kept at {rows}: the 0.8.8 default {k.DefaultRows} is fewer, and fewer rows would hide what lies in the others.");
            return;
        }
        // Reached when the value differs both from the current default and from every known old
        // one.
        Plugin.Log.LogWarning($"Storehouse: {k.Title} Rows {rows} was edited, kept. The 0.8.8 default is {k.DefaultRows}.");
    }

    /// <summary>
    /// Same scheme as MigrateRows, but it compares name sets through NameSet, so order, spacing, letter
    /// case and repeats never count as an edit.
    /// </summary>
    private static void MigrateAccepts(Kind k)
    {
        // Kinds with no default list, or with no bound Accepts entry, are skipped.
        if (k.Accepts == null || k.DefaultAccepts == null) return;
        var seenDefault = Seen(k, "Accepts");
        var before = seenDefault.Value;
        // As in MigrateRows, the record is updated before any decision, so a player's later edits
        // are never overwritten.
        seenDefault.Value = k.DefaultAccepts;
        var have = NameSet(k.Accepts.Value);
        var want = NameSet(k.DefaultAccepts);
        if (have.SetEquals(want)) return;
        // The recorded default already matches the current one, so the default has not changed and
        // the differing value is an edit. It is kept without a log line.
        if (before.Length > 0 && NameSet(before).SetEquals(want)) return;
        // A record limits the comparison to that one old default. Without a record, every known
        // old value from PastAccepts and TestAccepts for the section is tried. A section with
        // neither gives an empty list, and any differing value is then kept as an edit.
        var olds = before.Length > 0
            ? new[] { before }
            : (PastAccepts.TryGetValue(k.Section, out var past) ? past : Array.Empty<string>()).Concat(TestAccepts.TryGetValue(k.Section, out var test) ? test : Array.Empty<string>()).ToArray();
        if (olds.Any(v => NameSet(v).SetEquals(have)))
        {
            k.Accepts.Value = k.DefaultAccepts;
            Plugin.Log.LogInfo($"Storehouse: {k.Title} Accepts updated to the 0.8.8 default.");
            return;
        }
        // This covers an old default plus added names that the new default also contains. Example:
        // old "Coins,Amber" with added "Ruby", and a new default "Coins,Amber,Ruby,Pearl". The old
        // set is a subset of the value, which is a subset of the new default, so replacing it
        // loses nothing.
        if (olds.Any(v => NameSet(v).IsSubsetOf(have)) && have.IsSubsetOf(want))
        {
            k.Accepts.Value = k.DefaultAccepts;
            Plugin.Log.LogInfo($"Storehouse: {k.Title} Accepts updated to the 0.8.8 default, which keeps every name added to it.");
            return;
        }
        // Both lists come from the case-insensitive sets, so they show names as spelled in the
        // default or in the player's value respectively.
        var added = want.Where(x => !have.Contains(x)).ToList();
        var removed = have.Where(x => !want.Contains(x)).ToList();
        Plugin.Log.LogWarning($"Storehouse: {k.Title} Accepts was edited, kept as it is. The 0.8.8 default would "
            + (added.Count > 0 ? "add " + string.Join(", ", added) : "add nothing")
            + (removed.Count > 0 ? " and remove " + string.Join(", ", removed) : "") + ".");
    }

    /// <summary>
    /// The entry is returned even when binding fails. Callers therefore always receive a usable
    /// entry, and at worst it sits in the session-only fallback file.
    /// </summary>
    internal static ConfigEntry<T> Safe<T>(this ConfigFile config, string section, string key, T value, ConfigDescription description = null)
    {
        // A failure while decorating the entry only costs its category, order and display name.
        // The original description is still used for binding.
        try { description = InF1(section, key, description); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Storehouse: '{section}' / '{key}' keeps its plain F1 look ({ex.Message})."); }
        try
        {
            return config.Bind(section, key, value, description);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Storehouse: setting '{section}' / '{key}' could not be bound; it stays at its default {value} for this session ({ex.Message}).");
            // Uses the BepInEx cache folder, or the system temp folder when that path is null.
            // Only the plain description text is carried over, without range or tags.
            fallback ??= new ConfigFile(Path.Combine(Paths.CachePath ?? Path.GetTempPath(), "Storehouse.fallback.cfg"), false) { SaveOnConfigSet = false };
            return fallback.Bind(Clean(section), Clean(key), value, new ConfigDescription(description?.Description ?? ""));
        }

        // Removes =, line breaks, tabs, backslashes, quotes and square brackets, which BepInEx
        // does not accept in section or key names. A name left empty becomes "Setting".
        static string Clean(string s)
        {
            var cleaned = new string((s ?? "").Where(c => "=\n\t\\\"'[]".IndexOf(c) < 0).ToArray()).Trim();
            return cleaned.Length > 0 ? cleaned : "Setting";
        }
    }

    /// <summary>
    /// Wraps a plain description string so that it takes the same path as above.
    /// </summary>
    internal static ConfigEntry<T> Safe<T>(this ConfigFile config, string section, string key, T value, string description)
        => Safe(config, section, key, value, new ConfigDescription(description));

    /// <summary>
    /// Builds the config manager's view of one entry: its category, its order and a display name
    /// prefixed by the store's name. It also keeps every tag the description already carried.
    /// </summary>
    private static ConfigDescription InF1(string section, string key, ConfigDescription description)
    {
        var kind = Kinds.All.FirstOrDefault(k => k.Section == section);
        // Strips a leading "digits - " prefix, so "7 - Performance (dev)" becomes "Performance
        // (dev)".
        var name = Regex.Replace(section ?? "", @"^\d+ - ", "");
        // A store section takes its kind's group, or "Test pieces (dev)" when GroupOf returns
        // null. Other sections fall through to the next line.
        var category = kind == null ? null : Kinds.GroupOf(kind) ?? "Test pieces (dev)";
        // For a section with no kind, "Display item size" goes to General, and F1Names renames
        // some section names. So "7 - Performance (dev)" ends up under General. Anything else
        // keeps its stripped name.
        category ??= key == "Display item size" ? "General" : F1Names.TryGetValue(name, out var renamed) ? renamed : name;
        // These two keys are shared between the ground and stacking or tall variants, so their
        // display names say "(both)".
        var both = key is "Item size" or "Glass colour";
        var slug = kind?.Slug;
        var shownName = slug == "coopersrow" ? (both ? "Cooper's Rows (both)" : "Cooper's Row (ground)")
            : slug == "apothecary" && both ? "Apothecary Racks (both)"
            : kind == null ? (name == "Shelf" ? "Shelf" : null)
            : kind.Shown ?? kind.Title;
        var tags = description?.Tags ?? new object[0];
        // An attributes object already in the tags, such as the admin-only one from Synced, is
        // reused and moved to the front so its admin flag survives.
        var shown = tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault() ?? new ConfigurationManagerAttributes();
        shown.Category = category;
        // The config manager places higher Order values first, so a falling negative count lists
        // entries in the order they were bound.
        shown.Order = -(++bound);
        if (shownName != null) shown.DispName = shownName + ": " + key;
        return new ConfigDescription(description?.Description ?? "", description?.AcceptableValues, new object[] { shown }.Concat(tags.Where(t => !ReferenceEquals(t, shown))).ToArray());
    }

    /// <summary>
    /// Must run before any other member reads these entries. Each kind's entries are bound in turn,
    /// followed by the global sections.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        BindGeneral(config);
        foreach (var k in Kinds.All)
        {
            // Only kinds with no planks that are neither mannequins nor typed-slot stores get a
            // Rows setting, limited to 1 to 16 and marked admin-only.
            if (k.Planks == 0 && !Mannequins.Is(k) && !TypedSlots.Is(k)) k.Rows = Safe(config, k.Section, "Rows", k.DefaultRows, new ConfigDescription("Rows of 8 slots. The chest UI scrolls past 4 rows. Applies to chests that load after the change. Lowering it hides items in the removed rows (the game keeps them, out of reach) until the rows come back: empty them first.", new AcceptableValueRange<int>(1, 16), Synced()));
            // A failing migration is logged and leaves Rows as loaded, so one kind's trouble does
            // not stop binding of the rest.
            try { MigrateRows(k); } catch (Exception ex) { Plugin.Log.LogError($"Storehouse: {k.Title} Rows not migrated, kept as it is ({ex})."); }
            // Sharing works only if the source kind comes earlier in Kinds.All and has already
            // bound its Item size. Otherwise this kind falls back to binding its own entry.
            if (k.Slug != null && LookOf.TryGetValue(k.Slug, out var look) && Kinds.All.FirstOrDefault(x => x.Slug == look) is { ItemSize: not null } src)
            {
                k.ItemSize = src.ItemSize; k.GlassColour = src.GlassColour;
            }
            else
            {
                // Plank kinds get no Item size entry. Changes are acted on only while Plugin.Live
                // is set.
                if (k.Planks == 0) { k.ItemSize = Safe(config, k.Section, "Item size", 1f, new ConfigDescription("Live: grows the item models inside this store by this factor, each about its own centre (1 = the layout's own size). Heaps may poke through walls above about 1.2. Only how it looks on your screen.", new AcceptableValueRange<float>(0.8f, 1.6f))); k.ItemSize.SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch(); }; }
            }
            if ((k.Slug is "coopersrow" or "apothecary"))
            {
                // Only the ground Cooper's Row and the Apothecary Rack bind a glass colour. Their
                // stacking and tall variants got the same entry through LookOf above.
                var g = k.GlassColour = Safe(config, k.Section, "Glass colour", Glass.Default, new ConfigDescription("Live: the colour of the glass (sight strips, jars), shared with the " + (k.Slug == "coopersrow" ? "Stacking Cooper's Row" : "Tall Apothecary Rack") + "; alpha is how opaque it is (at least 4%). Only how it looks on your screen."));
                // Retints every kind that holds this exact entry, so the variant sharing it
                // through LookOf changes along with its source.
                g.SettingChanged += (_, _) => { if (!Plugin.Live) return; foreach (var k2 in Kinds.All.Where(x => x.GlassColour == g)) StoreModel.Get(k2.Slug, k2.Piece, k2.Title).Retint(g.Value); };
            }
            // A Model choice exists only for kinds with more than one entry in Rounds and with
            // alternates listed for their slug.
            if (k.Rounds is { Length: > 1 } r && k.Slug != null && Kinds.ModelAlternates.TryGetValue(k.Slug, out var alts))
            {
                // The allowed values are "newest", the first round's name, and each alternate, all
                // with leading underscores trimmed.
                k.Model = Safe(config, k.Section, "Model", "newest", new ConfigDescription($"Live (with Live models on): which model this store shows. newest = {r[0].TrimStart('_')}. Only how it looks on your screen.", new AcceptableValueList<string>([.. new[] { "newest", r[0].TrimStart('_') }, .. alts.Select(x => x.TrimStart('_'))])));
                k.Model.SettingChanged += (_, _) => ModelWatch.Poke();
            }
            // Recipe and station are marked admin-only. They take effect through ApplyToPieces,
            // which is not called here.
            k.Recipe = Safe(config, k.Section, "Recipe", k.DefaultRecipe, new ConfigDescription("Build cost: item prefab names with amounts, e.g. BlackMetal:12,Iron:8.", null, Synced()));
            k.Station = Safe(config, k.Section, "Crafting station", k.DefaultStation, new ConfigDescription("Station prefab that must be nearby: piece_workbench, forge, piece_stonecutter, blackforge, piece_artisanstation, or empty for none.", null, Synced()));
            if (k.DefaultAccepts != null)
            {
                // The description depends on whether the kind also accepts items by type through
                // k.Rule.
                k.Accepts = Safe(config, k.Section, "Accepts", k.DefaultAccepts, new ConfigDescription(k.Rule == null ? "Item prefab names this chest takes, comma separated. Anything else is refused. Items already inside always stay." : $"Takes its own kind of item by type ({k.FilterLabel}), plus these item prefab names, comma separated; * stands for any letters (MeadBase* is every mead base). Anything else is refused. Items already inside always stay.", null, Synced()));
                try { MigrateAccepts(k); } catch (Exception ex) { Plugin.Log.LogError($"Storehouse: {k.Title} Accepts not migrated, kept as it is ({ex})."); }
                // The filter is created after the migration has settled the Accepts value.
                k.Filter = new(k);
            }
        }

        SkinChests = Safe(config, "8 - Skins (dev)", "Skin chests", true, "Dev, this PC only: look at a vanilla chest and press the hotkey to dress it as one of the Storehouse stores, with its real contents. Only you see it; the chest itself, its size and the network stay vanilla. Off: every chest shows its own look again (choices are kept).");
        SkinKey = Safe(config, "8 - Skins (dev)", "Hotkey", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), "Cycles the skin of the chest you look at: none, then each store, then none again.");
        DisplaySize = Safe(config, "8 - Skins (dev)", "Display item size", 0.7f, new ConfigDescription("Dev, live: the size of the items in the display stores (Larder Hutch, Shelf) as a fraction of the item's true in-game size (as it lies in the world when dropped). The shelf's planks have room for up to about 0.8; taller items move on to a plank where they fit or are not shown. Mass stores (crib, racks, bins, bunker) keep their own fit.", new AcceptableValueRange<float>(0.3f, 1.2f)));
        DisplaySize.SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch(); };
        // Bound under the Shelf section rather than a kind's own, limited to 1 to 8 slots per
        // plank.
        SlotsPerPlank = Safe(config, "4 - Shelf", "Slots per plank", 6, new ConfigDescription("Container slots per plank of the Shelf (1, 2 or 3 planks: 1, 2 or 3 rows of this many). 6 is what typically fits on a 2 m plank at Display item size 0.7 (meads about 0.2 m, meals about 0.4 m across); a stack that does not fit is not shown but stays in the chest. Applies to shelves that load after the change; lowering it hides the stacks in the removed slots until it goes back up.", new AcceptableValueRange<int>(1, 8), Synced()));

        ShowLoadedLine = Safe(config, "6 - Interface", "Show loaded line on the main menu", true, "On the main menu, top left: Storehouse <version> loaded: <n> pieces ready. Off hides that line only; the red did not load fully warning always shows. With it off, no line no longer means Storehouse did not load.");
        StoreInTooltip = Safe(config, "6 - Interface", "Store in item tooltips", true, "An item's tooltip ends with the Storehouse stores that take it, e.g. Storehouse: goes in the Larder Hutch. Items no store takes get no line.");
        TooltipStyle = Safe(config, "6 - Interface", "Tooltip style", TooltipStyles.Sentence, "Sentence: Storehouse: goes in the Utility Island or the Utility Wall. Short: Storehouse: Utility Island, Utility Wall. Custom: the Tooltip format below.");
        TooltipFormat = Safe(config, "6 - Interface", "Tooltip format", "Storehouse: {stores}", "With Tooltip style Custom: the tooltip line, where {stores} becomes the stores that take the item, joined by commas.");
        ExtraBosses = Safe(config, "6 - Interface", "Other boss trophies", "", "Item prefab names of other mods' boss trophies, comma separated. Like the game's seven bosses, they get a gold glow behind their icon in a store's window.");

        // For example, TrophyDeer binds 2.3 from TrophyDefaults, while TrophyBlob, which has no
        // default listed, binds 1. A change redraws only the trophy hall, and only while
        // Plugin.Live is set.
        foreach (var n in TrophyKinds)
        {
            (TrophyScale[n] = Safe(config, "5 - Trophy sizes", n, TrophyDefaults.TryGetValue(n, out var size) ? size : 1f, new ConfigDescription("Live: this trophy's size on a Trophy Hall board, times the hall's own fit (1 = as fitted). Only how it looks on your screen.", new AcceptableValueRange<float>(0.3f, 3f))))
                .SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch("trophyhall"); };
        }

        BindDebug(config);
    }

    /// <summary>
    /// Binds every entry of the performance section. In the config manager they appear under
    /// General, through F1Names.
    /// </summary>
    private static void BindGeneral(ConfigFile config)
    {
        MannequinTurn = Safe(config, "7 - Performance (dev)", "Mannequin extra turn", 0f, new ConfigDescription("Dev, live: extra degrees the worn sets turn on their forms. They face the frame's open side by themselves; 0 normally.", new AcceptableValueRange<float>(-180f, 180f)));
        MannequinTurn.SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch(); };
        ContentsInShade = Safe(config, "7 - Performance (dev)", "Contents in the frames shade", false, "Live: the items in a store take the shadows of its frame (a bunker's stacking top darkens its heaps). Off: they are lit by the surroundings only, so what lies inside reads (Elrilor, 25 Oct: the bunker's coal and stone looked black).");
        ManyKindBoards = Safe(config, "7 - Performance (dev)", "Boards between three or more kinds", true, "Live: a bay that holds three or more kinds side by side (a bunker with more kinds than bays) gets a board between each. Off: those kinds lie as heaps side by side without boards; two kinds in a bay always keep their board.");
        ManyKindBoards.SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch(); };
        ShowContents = Safe(config, "7 - Performance (dev)", "Show contents", true, "Dev, live: draw the item models inside the stores. Off: every store shows its frame only, so you can compare the FPS in the same spot.");
        ContentsDistance = Safe(config, "7 - Performance (dev)", "Contents distance", 35f, new ConfigDescription("Dev, live: a store's contents are drawn only while the camera is within this many metres of it; further away they cost nothing per frame (and a store out of range rebuilds its contents only once you come near).", new AcceptableValueRange<float>(5f, 150f)));
        // The range includes 0, which the description treats as no limit.
        MaxTrisPerStack = Safe(config, "7 - Performance (dev)", "Max triangles per stack", 6000, new ConfigDescription("Live: a stack shows at most this many triangles of item copies (always at least one copy). Light items (ore, arrows, bones) are not affected; heavy ones (Feast platters, trophies of big bosses) show fewer copies. 0 = no limit.", new AcceptableValueRange<int>(0, 50000)));
        MaxTrisPerStack.SettingChanged += (_, _) => { if (Plugin.Live) StoreModel.Touch(); };
        FarContents = Safe(config, "7 - Performance (dev)", "Far contents beyond", 12f, new ConfigDescription("Live: beyond this many metres a store draws its items with the game's own lighter far models (their last LOD), where an item has one. 0 = always the full models.", new AcceptableValueRange<float>(0f, 100f)));
        ContentsShadows = Safe(config, "7 - Performance (dev)", "Contents cast shadows", false, "Dev, live: the item models in the stores cast shadows. Hundreds of small casters are expensive (one extra draw per shadow cascade); the frame keeps its own shadows either way.");
        Instancing = Safe(config, "7 - Performance (dev)", "GPU instancing", true, "Dev, live: draw the copies of an item whose mesh can't be merged (not readable) with one instanced draw per mesh and material, where the item's shader supports it. Off: one draw per copy. Turn off if copies of an item show up in one spot.");
        PerfLog = Safe(config, "7 - Performance (dev)", "Perf log", false, "Dev, live: every 10 s write one line to the BepInEx log: FPS (average and 1% low), stores in range and in view, item copies drawn, draws issued by Storehouse, ms per frame spent in Storehouse code, and the last contents rebuild.");
        PerfOverlay = Safe(config, "7 - Performance (dev)", "Perf overlay", false, "Dev, live: show the latest perf line on screen, top left.");
        PlacementCheck = Safe(config, "7 - Performance (dev)", "Placement self-check", false, "Dev, live: every answer a typed store's window and display get by replay (which slots show hints, whether a dropped item shows, where each item is drawn) is also solved from scratch the 0.8.0 way, and any difference is logged as a warning (Placement self-check: ...). Costs what 0.8.0 cost, the Spine's lag included: on only to check.");
    }

    /// <summary>
    /// Bound last, so these entries come after all others in the config manager's order.
    /// </summary>
    private static void BindDebug(ConfigFile config)
    {
        LiveModels = Safe(config, "9 - Debug", "Live models", false, "Dev: check the model files once a second and swap a changed model into the running game (piece and placed ones).");
        ModelFolder = Safe(config, "9 - Debug", "Model folder", "", "Dev: read the models from this folder (with a crib/ subfolder, and <store>_r3 or <store>_r2 subfolders for the dev stores) instead of the mod's own assets, e.g. the Blender export folder.");
        MatteFrames = Safe(config, "9 - Debug", "Matte frames", true, "Dev, live: every store's frame without gloss, specular, metal, wetness or noise (the default since 25 Oct: straw glints and dark patches). Off: as the wood chest's material, to compare.");
        // Unlike most live settings, this one calls Atlas.Matte with the new value instead of
        // touching the store models.
        MatteFrames.SettingChanged += (_, _) => { if (Plugin.Live) Atlas.Matte(MatteFrames.Value); };
        DumpPrefabs = Safe(config, "9 - Debug", "Dump prefabs", true, "At game start, write the hierarchy, meshes, materials, colliders and LODs of the black metal chest and the three pieces to the BepInEx log.");
    }

    /// <summary>
    /// Creates a fresh attributes object for each call, flagged admin-only. InF1 later fills in its
    /// category, order and display name.
    /// </summary>
    private static ConfigurationManagerAttributes Synced() => new() { IsAdminOnly = true };

    /// <summary>
    /// Reads "name:amount" pairs separated by commas. "BlackMetal:12, Iron:8" gives (BlackMetal,12)
    /// and (Iron,8). A part without exactly one colon, with a non-integer or non-positive amount,
    /// or with an empty name is dropped silently, so "Wood:0,Stone" gives an empty list. Null
    /// counts as empty.
    /// </summary>
    public static List<(string, int)> ParseRecipe(string s)
    {
        var result = new List<(string, int)>();
        foreach (var part in (s ?? "").Split(','))
        {
            var pieces = part.Split(':');
            // Invariant culture keeps the parse independent of the player's locale.
            if (pieces.Length == 2 && int.TryParse(pieces[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) && amount > 0)
            {
                var name = pieces[0].Trim();
                if (name.Length > 0) result.Add((name, amount));
            }
        }
        return result;
    }

    /// <summary>
    /// Turns each kind's current Recipe and Crafting station values into its Piece. On bad input it
    /// keeps the previous values instead of emptying them. It also invalidates each kind's filter,
    /// even for kinds whose piece is not found.
    /// </summary>
    public static void ApplyToPieces()
    {
        foreach (var k in Kinds.All)
        {
            k.Filter?.Invalidate();
            var prefab = PrefabManager.Instance?.GetPrefab(k.Prefab);
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            // Kinds whose prefab is not registered or has no Piece are skipped for the recipe and
            // station as well.
            if (!piece) continue;

            var requirements = new List<Piece.Requirement>();
            var found = true;
            foreach (var (name, amount) in ParseRecipe(k.Recipe.Value))
            {
                // Prefers the game's item database once it exists, and otherwise asks Jotunn's
                // prefab manager.
                var itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : PrefabManager.Instance.GetPrefab(name);
                var item = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    found = false;
                    Plugin.Log.LogWarning($"{k.Title}: recipe item '{name}' not found; keeping the previous recipe.");
                    // One unknown name abandons the whole new recipe, so a typo never leaves a
                    // piece with only part of its cost.
                    break;
                }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            // An empty parse, as from "" or "Wood:0", also keeps the previous resources.
            if (found && requirements.Count > 0) piece.m_resources = requirements.ToArray();

            var stationName = k.Station.Value?.Trim();
            // An empty or blank station value removes the station requirement, and the kind skips
            // the not-found warning.
            if (string.IsNullOrEmpty(stationName))
            {
                piece.m_craftingStation = null;
                continue;
            }
            // Looks up the station through the scene's prefabs when it exists, and otherwise
            // through Jotunn's prefab manager.
            var stationPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(stationName) : PrefabManager.Instance.GetPrefab(stationName);
            if (stationPrefab)
            {
                var station = stationPrefab.GetComponent<CraftingStation>();
                if (station is not null)
                {
                    piece.m_craftingStation = station;
                    continue;
                }
            }
            // Reached when the name matches no prefab or the prefab has no CraftingStation. The
            // piece's current station is left as it was.
            Plugin.Log.LogWarning($"{k.Title}: crafting station '{stationName}' not found; keeping the previous one.");
        }
    }

    /// <summary>
    /// Makes a case-insensitive set of the trimmed, non-empty names. "Coal, coal ,,Stone" gives
    /// {Coal, Stone}, so order, spacing, letter case and repeats do not change the result. Null
    /// gives an empty set.
    /// </summary>
    internal static HashSet<string> NameSet(string v)
        => new((v ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
}
