/*
 * Decides which items a store of a given kind accepts and explains refusals. The kind's accepts
 * text is resolved against the item database into prefab names, shared names and wildcard
 * patterns, and cached until that text or the database instance changes. Allows checks those sets
 * and then the kind's own rule. AllowsIn adds mannequin and equipment checks and, for
 * one-kind-per-bay stores, a bay count that refuses an item only when it would take the store past
 * its bays. Refuse and WhereItGoes turn a refusal into a throttled notice that names other stores
 * taking the item, and TooltipLine lists buildable homes, merging families from FamilyTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Calsato.Storehouse
{
    internal sealed class Filter
    {
        // Stores where each kind of item takes bays of its own.
        static readonly HashSet<string> oneKindPerBay = new HashSet<string>(StringComparer.Ordinal)
            { "bunker", "bunkeropen", "orebin", "jeweller" };
        // Where every member of a family takes an item, the tooltip names
        // the family rather than listing each member.
        static readonly (string[] slugs, string name, string spoken)[] FamilyTable =
        {
            (new[] { "trophyhall13x5", "trophyhall10x7" },
                "all Trophy Halls", "the tall and wide Trophy Halls"),
            (new[] { "apothecary", "apothecarytall" },
                "all Apothecary Racks", "the short and tall Apothecary Racks"),
            (new[] { "coopersrow", "coopersrowstack" },
                "all Cooper's Rows", "the single and stacking Cooper's Rows"),
            (new[] { "bunker", "bunkeropen" },
                "all Coal & Stone Bunkers", "the closed and open Coal & Stone Bunkers"),
            (new[] { "metalrack", "metalrackhalf", "metalracklow", "metalracklowhalf" },
                "all Metal Racks", "every Metal Rack, tall or low, wide or half"),
            (new[] { "weaponrack", "weaponrackb" },
                "both Weapon Racks", "both Weapon Racks"),
            (new[] { "armorstand", "armorstandopen" },
                "both Armor Stands", "the Armor Stand, with or without its back rail"),
            (new[] { "armoryrail", "armoryrail3", "armoryisland" },
                "all Armory Rails", "the long and short Armory Rails and the Armory Island"),
            (new[] { "arsenalb", "arsenalkit_spine", "arsenalkit_shield",
                     "arsenalkit_long", "arsenalkit_bow" },
                "all Arsenal racks", "the Arsenal and its racks"),
        };

        readonly Kind kind;
        /// <summary>
        /// The accepts text the sets below were built from; setting it to null forces the next
        /// Resolve to rebuild them.
        /// </summary>
        string resolvedFrom;
        /// <summary>
        /// The ObjectDB the sets were built against, so a new database instance also triggers a
        /// rebuild.
        /// </summary>
        ObjectDB resolvedFor;
        /// <summary>
        /// Filled only by Resolve: exact prefab names, shared item names, and anchored wildcard
        /// patterns matched against prefab names.
        /// </summary>
        readonly HashSet<string> prefabs = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> shared = new HashSet<string>(StringComparer.Ordinal);
        readonly List<Regex> patterns = new List<Regex>();

        public Filter(Kind kind) { this.kind = kind; }

        /// <summary>What this kind of store takes, as shown to the player.</summary>
        public string Label => kind.FilterLabel;

        /// <summary>True where each kind of item fills bays of its own.</summary>
        public bool KindPerBay => kind.Slug != null && oneKindPerBay.Contains(kind.Slug);

        /// <summary>
        /// Zero for stores without the per-bay rule, which BayUse and AllowsIn treat as no limit.
        /// </summary>
        int Bays => KindPerBay ? StoreModel.BaysOf(kind.Slug, kind.Piece) : 0;

        // The kind of item, for counting bays: its prefab's name, else its shared name.
        static string KindOf(ItemDrop.ItemData it) =>
            it.m_dropPrefab ? it.m_dropPrefab.name : it.m_shared.m_name;

        /// <summary>Bays a store's contents use, and the bays it has.</summary>
        public (int Used, int Total) BayUse(Inventory inv) => BayUse(inv, null, null);

        (int Used, int Total) BayUse(Inventory inv, ItemDrop.ItemData gone, string added)
        {
            // Counts stacks, not amounts, so split stacks of one kind count separately.
            var bays = Bays;
            if (bays <= 0 || inv == null) return (0, 0);
            // Slots per bay, e.g. an 8x4 store with 4 bays gives 8. Ten stacks of one kind then
            // use ceil(10/8) = 2 bays, three of another use 1, so Used is 3; any kind present
            // takes at least one bay.
            float perBay = (float)(inv.GetWidth() * inv.GetHeight()) / bays;
            // Leaving out gone and appending added gives the count as if a swap or addition had
            // already happened.
            var kinds = inv.GetAllItems().Where(i => i != null && i.m_shared != null && i != gone)
                           .Select(KindOf);
            if (added != null) kinds = kinds.Append(added);
            int used = kinds.GroupBy(n => n)
                            .Sum(g => Mathf.Max(1, Mathf.CeilToInt(g.Count() / perBay)));
            return (used, bays);
        }

        /// <summary>
        /// True when placing amount of item needs a slot of its own; gone is set to the stack it
        /// would displace in a swap.
        /// </summary>
        static bool NewStack(Inventory inv, ItemDrop.ItemData item, int amount,
                             Vector2i? at, out ItemDrop.ItemData gone)
        {
            gone = null;
            // An amount of zero or less means the whole stack, and larger amounts are capped at
            // the stack size.
            amount = amount > 0 ? Mathf.Min(amount, item.m_stack) : item.m_stack;
            if (inv.ContainsItem(item) && amount >= item.m_stack) return false;      // a move: same bays
            if (at != null)
            {
                var p = at.Value;
                // A target outside the grid never counts as a new stack.
                if (p.x < 0 || p.y < 0 || p.x >= inv.GetWidth() || p.y >= inv.GetHeight()) return false;
                var onto = inv.GetItemAt(p.x, p.y);
                // An empty target is a new slot; dropping an item onto itself is not.
                if (onto == null || onto == item) return onto == null;
                // Merging is the same bay; swapping one whole stack for another trades bays.
                bool merges = onto.m_shared.m_name == item.m_shared.m_name
                              && (item.m_shared.m_maxQuality <= 1 || onto.m_quality == item.m_quality)
                              && onto.m_shared.m_maxStackSize != 1;
                // A part stack dropped onto a stack it cannot merge with returns false, as does a
                // merge.
                if (!merges && item.m_stack == amount) { gone = onto; return true; }
                return false;
            }
            if (item.m_shared.m_maxStackSize <= 1) return true;                      // a new slot: new bay
            // Free room left in stacks of the same name, quality and world level; a new slot is
            // needed only when that room is short, e.g. 30 spare for 40 incoming returns true.
            int spare = inv.GetAllItems().Where(
                i => i != null && i != item && i.m_shared.m_name == item.m_shared.m_name
                     && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel)
                .Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
            return spare < amount;
        }

        /// <summary>True where this item may enter this store.</summary>
        public bool AllowsIn(Inventory inv, ItemDrop.ItemData item, out string why,
                             int amount = -1, Vector2i? at = null)
        {
            why = null;
            // The type filter runs first, so nothing below can let in an item Allows refuses.
            if (!Allows(item)) return false;
            // Mannequin stores are decided wholly by their own rules, including the reason.
            if (Mannequins.Is(kind) && inv != null) return Mannequins.AllowsIn(inv, item, out why);
            if (inv != null && EquipFit.Refuses(kind, inv, item, out why)) return false;
            // A new spot opens a new bay: one bay an item, wherever it came from.
            if (!KindPerBay || inv == null || item?.m_shared == null || !NewStack(inv, item, amount, at, out var gone)) return true;
            // Bays used now, compared with bays used once the item is in and any swapped stack is
            // out.
            var (used, bays) = BayUse(inv);
            int after = BayUse(inv, gone, KindOf(item)).Used;
            // An item is refused only when the store would exceed its bays and get worse; a store
            // already at 5 of 4 bays still takes an item that leaves it at 5.
            if (bays <= 0 || after <= bays || after <= used) return true;
            why = "No free bay for " + Name(item) + ": build another " + (kind.Shown ?? kind.Title) + ".";
            return false;
        }

        /// <summary>
        /// Clears only the cached text, so the next Allows rebuilds the sets even if the accepts
        /// text is unchanged.
        /// </summary>
        public void Invalidate() => resolvedFrom = null;

        /// <summary>
        /// Checks run in order: no shared data passes, the never list and the pantry rule refuse,
        /// then shared name, prefab name, wildcard patterns, and last the kind's rule, where a null
        /// rule means false.
        /// </summary>
        public bool Allows(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return true;
            if (kind.Never != null && item.m_dropPrefab && kind.Never.Contains(item.m_dropPrefab.name)) return false;
            if (kind.Slug == "pantry" && StorageReviewPolicy.NonFoodUncooked(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name)) return false;
            Resolve();
            if (shared.Contains(item.m_shared.m_name)) return true;
            var prefab = item.m_dropPrefab;
            if (prefab && prefabs.Contains(prefab.name)) return true;
            if (prefab && patterns.Count > 0)
                foreach (var pattern in patterns)
                    if (pattern.IsMatch(prefab.name)) return true;
            return kind.Rule?.Invoke(item) == true;
        }

        /// <summary>
        /// Rebuilds the three sets from the comma-separated accepts text, skipping the work when
        /// neither the text nor the database has changed.
        /// </summary>
        void Resolve()
        {
            string accepts = kind.Accepts.Value ?? "";
            var db = ObjectDB.instance;
            if (accepts == resolvedFrom && db == resolvedFor) return;
            resolvedFrom = accepts;
            resolvedFor = db;
            prefabs.Clear();
            shared.Clear();
            patterns.Clear();
            var found = new List<string>();
            var missing = new List<string>();
            foreach (var raw in accepts.Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;
                if (name.Contains('*'))
                {
                    // Everything but the star is matched literally and the whole name must match,
                    // so "Arrow*" takes "ArrowFire" but not "FireArrow"; matching is
                    // case-sensitive.
                    patterns.Add(new Regex("^" + Regex.Escape(name).Replace("\\*", ".*") + "$"));
                    found.Add(name);
                    continue;
                }
                // An exact prefab lookup comes first; failing that, a case-insensitive prefab name
                // or a shared name of "$item_" plus the lowercased entry.
                var prefab = db ? db.GetItemPrefab(name) : null;
                if (!prefab && db)
                {
                    var wanted = "$item_" + name.ToLowerInvariant();
                    prefab = db.m_items.FirstOrDefault(p =>
                        p && (string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)
                            || p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == wanted));
                }
                // A name that resolves to nothing is still kept as given, so a prefab of exactly
                // that name can match later.
                prefabs.Add(prefab ? prefab.name : name);
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop?.m_itemData?.m_shared != null) { shared.Add(drop.m_itemData.m_shared.m_name); found.Add(name + " (" + drop.m_itemData.m_shared.m_name + ")"); }
                else missing.Add(name);
            }
            // With no database nothing is logged, and because resolvedFor is then null, the first
            // real database forces a rebuild.
            if (!db) return;
            Plugin.Log.LogInfo($"{kind.Title} takes {(kind.Rule != null ? "by type (" + Label + "), plus " : "")}{found.Count} item(s): {string.Join(", ", found)}");
            if (missing.Count > 0)
                Plugin.Log.LogInfo($"{kind.Title}: not in this game, skipped: {string.Join(", ", missing)}");
        }

        /// <summary>
        /// Throttle for Refuse: the same message within 1.5 seconds of the last is dropped, while a
        /// different one shows at once.
        /// </summary>
        string lastMessage;
        float nextMessage;

        public void Refuse(ItemDrop.ItemData item, string why = null)
        {
            if (!Player.m_localPlayer) return;
            string msg = why ?? WhereItGoes(item, Name(item));
            if (msg == lastMessage && Time.time < nextMessage) return;
            lastMessage = msg;
            nextMessage = Time.time + 1.5f;
            Notice.Show(msg);
        }

        public static string Name(ItemDrop.ItemData item) =>
            item?.m_shared == null ? "That" : Localization.instance.Localize(item.m_shared.m_name);

        /// <summary>
        /// Builds the refusal text: the kind's never reason first, then the weapon rack's own
        /// reason for handheld items, else up to two other stores that take the item, sorted by
        /// name.
        /// </summary>
        string WhereItGoes(ItemDrop.ItemData item, string what)
        {
            if (kind.Never != null && item?.m_dropPrefab && kind.Never.Contains(item.m_dropPrefab.name) && kind.NeverWhy != null)
                return what + ": " + kind.NeverWhy + ".";
            if (kind.Slug is "weaponrack" or "weaponrackb" && item?.m_shared != null && EquipRules.Handheld(item))
            {
                var why = EquipRules.NotForRack(item, what);
                if (why != null) return why;
            }

            var elsewhere = item?.m_shared == null ? new List<string>() : Kinds.All
                .Where(k => k != kind && k.Filter?.Allows(item) == true)
                .Select(k => k.Spoken).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal)
                .Take(2).ToList();
            return elsewhere.Count switch
            {
                0 => Label is { Length: > 0 } label
                        ? $"{what} doesn't go here: {char.ToLowerInvariant(label[0])}{label[1..]}."
                        : what + " doesn't go here.",
                1 => $"{what} goes in the {elsewhere[0]}.",
                _ => $"{what} goes in the {elsewhere[0]} or the {elsewhere[1]}.",
            };
        }

        /// <summary>
        /// Finds a store's filter by its inventory name; it is null when no kind has that token.
        /// </summary>
        public static Filter For(Inventory inv) => inv == null ? null : Kinds.ByToken(inv.GetName())?.Filter;

        // A related family named as one when every member of it fits it.
        static List<(string Name, string Spoken)> Homes(ItemDrop.ItemData item)
        {
            var homes = Kinds.All.Where(k => Kinds.Buildable(k) && k.Filter?.Allows(item) == true).ToList();
            var buildableSlugs = new HashSet<string>(homes.Where(k => k.Slug != null).Select(k => k.Slug), StringComparer.Ordinal);
            var lines = new List<(string Name, string Spoken)>();
            var said = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (slugs, name, spoken) in FamilyTable)
            {
                var inFamily = slugs.Where(sl => Kinds.All.Any(k => k.Slug == sl && Kinds.Buildable(k))).ToList();
                if (inFamily.Count >= 2 && inFamily.All(buildableSlugs.Contains))
                { lines.Add((name, spoken)); said.UnionWith(inFamily); }
            }
            foreach (var name in homes.Where(k => k.Slug == null || !said.Contains(k.Slug)).Select(k => k.Spoken)
                                      .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal))
                lines.Add((name, "the " + name));
            return lines;
        }

        public static string TooltipLine(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            var homes = Homes(item);
            if (homes.Count == 0) return null;
            switch (Settings.TooltipStyle?.Value ?? Settings.TooltipStyles.Sentence)
            {
                case Settings.TooltipStyles.Short:
                    return "Storehouse: " + string.Join(", ", homes.Select(h => h.Name));
                case Settings.TooltipStyles.Custom:
                    // Custom puts the store names in place of {stores}; an empty format shows nothing.
                    var format = Settings.TooltipFormat?.Value;
                    return string.IsNullOrEmpty(format)
                        ? null
                        : format.Replace("{stores}", string.Join(", ", homes.Select(h => h.Name)));
            }
            // Sentence is the default style; with three or more homes only the first two are
            // named, e.g. five gives "goes in A, B or 3 more".
            return homes.Count <= 2
                ? "Storehouse: goes in " + string.Join(" or ", homes.Select(h => h.Spoken))
                : $"Storehouse: goes in {homes[0].Spoken}, {homes[1].Spoken} or {homes.Count - 2} more";
        }
    }
}
