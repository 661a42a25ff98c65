/*
 * Plans how a storage model's units (slots with a position, box, group and copy count) are filled
 * from a list of item rows, and how each filled stack is drawn. Make sorts the rows by cell, may
 * repeat or thin them, then picks one of four orderings: a mirrored grid, a heap filled from the
 * bottom up, a per-group crate assignment, or plain slot order. The crate path runs ByGroup, which
 * calls Fill to claim groups for kinds and SplitShared to cut shared crates into x bands. It then
 * checks each stack's extent against its band and reruns with refused joins until nothing new
 * fails. Make turns every assignment into a Stack with a draw mode and copy count, then gathers
 * liquids, labels, places, panels and bands. Inputs.Record and Replay capture and serve the
 * callback results so a plan can be rebuilt without the live providers.
 */
namespace Calsato.Storehouse
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds both the planning routines and their result: Make builds one instance, and its public
    /// fields are the plan that callers read.
    /// </summary>
    internal sealed class UnitPlan
    {
        /// <summary>
        /// Builds the whole plan in one pass. Every index stored in Stacks, LabelItem, Labels,
        /// Bands and Panels is a position in Items (rowFirst), not a row index; rows[rowFirst[i]]
        /// recovers the row.
        /// </summary>
        public static UnitPlan Make( Inputs input )
        {
            var Model = input.Model;
            var rows = input.Rows;
            var Out = new UnitPlan { Topless = Model.Slug == "rootbin" };
            var w = PlanMath.Max( 1, input.Width );
            // Row-major order by cell number Y*w+X. OrderBy is stable, so rows sharing a cell keep
            // their input order.
            var rowFirst = Enumerable.Range( 0, rows.Count )
                .OrderBy( i => rows[i].Y * w + rows[i].X ).ToList();
            // When units outnumber grid cells, each cell feeds several units. For example, 12
            // units on a 2 by 3 grid gives perStack 12 / 6 = 2. Mirror, heap and place models
            // always use 1.
            int perStack = Model.Mirror || Model.Heap || Model.Places.Count > 0
                ? 1 : Model.Units.Count
                    / PlanMath.Max( 1, w * PlanMath.Max( 1, input.Height ) );
            // Each row index is repeated perStack times in a row, so consecutive units take copies
            // of the same row.
            if ( perStack > 1 )
                rowFirst = rowFirst.SelectMany( it => Enumerable.Repeat( it, perStack ) )
                    .ToList();
            int cells = w * PlanMath.Max( 1, input.Height );
            // Only when cells outnumber units, e.g. 20 cells for 8 units, are the rows thinned to
            // about the unit count. The result is sorted back into cell order because StockSample
            // returns its picks grouped by kind.
            if ( perStack <= 1 && !Model.Mirror && !Model.Heap && Model.Places.Count == 0
                && Model.Units.Count > 0 && cells > Model.Units.Count )
                rowFirst = StockSample( rowFirst, Model.Units.Count, cells,
                    it => rows[it].Kind ).OrderBy( it => rows[it].Y * w + rows[it].X ).ToList();
            // GridOrder gives null when the unit count isn't width times height, so a mirror model
            // with a mismatched count falls through to the heap or group path below.
            var grid = Model.Mirror ? GridOrder( Model.Units, w, PlanMath.Max( 1, input.Height ) ) : null;
            Dictionary<int, int> variant = null;
            int h = PlanMath.Max( 1, input.Height );
            GroupState state = null;
            // crates maps each position in rowFirst to a unit index or -1. It stays null when the
            // grid is used, and it is also null when ByGroup finds no grouped units; both cases
            // then use positions directly as unit indices.
            int[] crates = grid == null && Model.Heap
                ? HeapOrder( Model.Units, rowFirst.Select( it => ( rows[it].X, rows[it].Y ) ).ToList() )
                : grid == null ? ByGroup( Model, rowFirst.Select( it => rows[it].Kind ).ToList(),
                    rowFirst.Select( it => new V2( ( rows[it].X + 0.5f ) / w, ( rows[it].Y + 0.5f ) / h ) )
                        .ToList(), out state ) : null;
            // Variants are worked out from the final crate assignment, so stacks in crates whose
            // first kind repeats elsewhere can alternate orientation.
            if ( Model.Crops != null && crates != null )
                variant = CropVariants( Model, rowFirst.Select( it => rows[it].Kind ).ToList(), crates );
            // Records which ordering produced the plan: grid when the mirror mapping applied, slot
            // when there is neither a grid nor crates, otherwise heap or group.
            Out.Order = grid != null ? "grid" : crates == null ? "slot" : Model.Heap ? "heap" : "group";
            Out.PerStack = perStack;
            Out.Items = rowFirst;
            Out.Grid = grid;
            Out.Crates = crates;
            Out.CropVariant = variant;
            Out.State = state;
            // Without a crate pass, the split carried in on the model is kept so banded stacks
            // still know their bounds.
            Out.Split = state != null ? state.Split : Model.PriorSplit;
            // Dividers are only reported for the group path; a heap plan never has them even
            // though it carries no state.
            Out.Dividers = crates != null && !Model.Heap && state != null
                && state.Dividers.Count > 0;
            var assigned = rowFirst.Select( ( item, i ) =>
            {
                int cell = rows[item].Y * w + rows[item].X;
                // Same unit lookup as in the drawing loop below: the cell for the grid, the crate
                // for grouped or heap plans, otherwise the position itself. Anything outside the
                // unit list becomes -1.
                int idx = grid != null ? cell >= 0 && cell < grid.Length ? grid[cell] : -1
                    : crates != null ? crates[i] : i;
                return idx >= 0 && idx < Model.Units.Count ? idx : -1;
            } ).ToList();
            Out.Assigned = assigned;
            // Every row's kind counts, so a kind thinned out above is unseen too.
            Out.Unseen = StorageReviewPolicy.UnrepresentedKinds(
                rowFirst.Select( it => rows[it].Kind ).Concat( rows.Select( r => r.Kind ) ).ToList(), assigned,
                Model.Heap ? rowFirst.Count : Model.Units.Count );
            // Counts crop stacks already placed per (group, kind). The kind is blank for unsplit
            // units, so every kind in an unsplit crate shares one counter.
            var cropStacks = new Dictionary<( int, string ), int>();
            // Fill level per liquid entry, summed over all of that liquid's stacks as fractions of
            // a full group.
            var fill = new Dictionary<int, float>();
            int shown = 0;
            // Rows beyond the unit count are never drawn, except in a heap, where every row HeapOrder
            // gave a unit is.
            for ( int i = 0; i < rowFirst.Count && ( Model.Heap || i < Model.Units.Count ); i++ )
            {
                var row = rows[rowFirst[i]];
                int idx = row.Y * w + row.X;
                // A cell outside the grid, or a heap slot left without a unit, yields -1 and the
                // position is skipped with no Stack.
                int u = grid != null ? idx >= 0 && idx < grid.Length ? grid[idx] : -1
                    : crates != null ? crates[i] : i;
                if ( u < 0 )
                    continue;
                var unit = Model.Units[u];
                string prefabName = row.Drop ?? "";
                // The first position that reaches a group becomes that group's anchor item. Bands,
                // labels, places and panels are all looked up through it later.
                if ( unit.Group >= 0 && !Out.LabelItem.ContainsKey( unit.Group ) )
                    Out.LabelItem[unit.Group] = i;
                var stack = new Stack { Item = i, Unit = u };
                Out.Stacks.Add( stack );
                // A liquid entry applies when its group matches and its item is either unset (any
                // drop) or equal to this row's drop.
                int liq = Model.Liquids.FindIndex( l =>
                    l.Item1 == unit.Group && ( l.Item2 == null || l.Item2 == prefabName ) );
                if ( liq >= 0 )
                {
                    stack.Liquid = liq;
                    // The divisor is the number of units in the group, or in the group with the
                    // same kind when the model has places. A full group then sums to 1.
                    int div = Model.Units.Count( x => x.Group == unit.Group
                        && ( Model.Places.Count == 0 || x.Kind == unit.Kind ) );
                    fill.TryGetValue( liq, out float before );
                    // For example, a row holding 50 of 100 in a 4-unit group adds 0.5 / 4 = 0.125.
                    // The ratio is clamped to 0..1 first, so overfull rows add no more than a full
                    // unit.
                    fill[liq] = before + PlanMath.Clamp01( (float)row.Stack
                        / PlanMath.Max( 1, row.Max ) ) / PlanMath.Max( 1, div );
                    // In these cases the liquid alone stands for the stack, so it counts as shown
                    // but gets no crop or copy drawing, and its Draw stays None. Otherwise the
                    // stack also goes on to the drawing steps below.
                    if ( Model.Labels.Count > 0 || unit.Copies == 0 || Model.Places.Count > 0 )
                    {
                        shown++;
                        continue;
                    }
                }
                // Crop drawing needs a crop table, a floor count, a group below that count, and a
                // non-null look for the row. capLook is the look's triangle count used for the
                // budget below.
                if ( Model.Crops != null && Model.CrateFloors is int capBase
                    && unit.Group >= 0 && unit.Group < capBase
                    && input.Look( rowFirst[i] ) is int capLook )
                {
                    var cropKind = row.Drop ?? "";
                    // A kind present in the table with a null value gets no layout at all. Only
                    // kinds missing from the table fall back to the "_generic" entry, and only if
                    // that entry has a value.
                    string look = Model.Crops.TryGetValue( cropKind, out var own )
                        ? own.HasValue ? cropKind : null
                        : Model.Crops.TryGetValue( "_generic", out var generic ) && generic.HasValue ? "_generic" : null;
                    // In split crates each kind counts its own crop stacks. Otherwise the whole
                    // group shares one sequence, so the crop limit applies across kinds.
                    var gk = ( unit.Group, Out.Split.ContainsKey( u ) ? cropKind : "" );
                    cropStacks.TryGetValue( gk, out int k0 );
                    cropStacks[gk] = k0 + 1;
                    // Only the first Value stacks of a layout are drawn as crops. Later stacks of
                    // the same key fall through to copy drawing.
                    if ( look != null && k0 < Model.Crops[look].Value )
                    {
                        shown++;
                        stack.Draw = Draw.Crop;
                        stack.Layout = look;
                        stack.K = k0;
                        // Cap divides the per-stack triangle budget by the look's triangles, at
                        // least 1. For example, 900 / 400 gives 2. With no budget or no triangle
                        // count it is unlimited.
                        stack.Cap = input.MaxTrisPerStack > 0 && capLook > 0
                            ? PlanMath.Max( 1, input.MaxTrisPerStack / capLook ) : int.MaxValue;
                        stack.Variant = variant != null && variant.TryGetValue( unit.Group, out int v )
                            ? v : 0;
                        continue;
                    }
                }
                // A row with no look, or a unit that holds no copies, is recorded as Undrawn and
                // does not count toward Shown.
                if ( input.Look( rowFirst[i] ) is not int lookTris || unit.Copies == 0 )
                {
                    stack.Draw = Draw.Undrawn;
                    continue;
                }
                shown++;
                int max = row.Max;
                stack.Draw = Draw.Copies;
                stack.Hang = HungOn( Model, unit );
                // Display models show one copy. Otherwise the copies scale with fullness. For
                // example, 8 copies with 30 of 100 gives ceil(2.4) = 3, kept between 1 and Copies.
                // A row whose max is 0 or 1 shows every copy.
                int shownN = Model.Display
                    ? 1
                    : max > 1
                        ? PlanMath.Clamp( PlanMath.CeilToInt( (float)unit.Copies * row.Stack / max ),
                            1, unit.Copies )
                        : unit.Copies;
                // The triangle budget can lower N further. For example, a 1000 budget with a
                // 300-triangle look allows 1000 / 300 = 3 copies, never fewer than 1.
                if ( input.MaxTrisPerStack > 0 && lookTris > 0 )
                    shownN = PlanMath.Min( shownN, PlanMath.Max( 1, input.MaxTrisPerStack / lookTris ) );
                stack.N = shownN;
                stack.Bind = Model.Bindings.Contains( u );
            }
            Out.Shown = shown;
            // A band is emitted only when its group has an anchor item and that item's row has a
            // drop.
            foreach ( int band in Model.Bands )
                if ( Out.LabelItem.TryGetValue( band, out int o ) && rows[rowFirst[o]].Drop != null )
                    Out.Bands.Add( ( band, o ) );
            string FirstItemOf( int group ) => Model.Units.FirstOrDefault( x => x.Group == group )?.Item;
            var cover = new Dictionary<int, float>();
            // Within a group, the liquid whose item matches the group's first unit item is layered
            // first, at the bottom. The others follow in their first-filled order.
            foreach ( var kv in fill.OrderBy( kv => Model.Liquids[kv.Key].Item2
                == FirstItemOf( Model.Liquids[kv.Key].Item1 ) ? 0 : 1 ) )
            {
                var (g, _) = Model.Liquids[kv.Key];
                if ( kv.Value <= 0 )
                    continue;
                cover.TryGetValue( g, out float used );
                // Liquids in one group stack up to a combined depth of 1. For example, fills of
                // 0.7 then 0.5 give (base 0, depth 0.7) and (base 0.7, depth 0.3). A liquid left
                // with no room is dropped.
                float depth = PlanMath.Min( kv.Value, 1f - used );
                if ( depth <= 0 )
                    continue;
                cover[g] = used + depth;
                Out.Liquids.Add( ( kv.Key, used, depth ) );
            }
            // A label needs an anchor item for its group whose look is non-null.
            for ( int i = 0; i < Model.Labels.Count; i++ )
                if ( Out.LabelItem.TryGetValue( Model.Labels[i], out int li )
                    && input.Look( rowFirst[li] ) is int )
                    Out.Labels.Add( ( i, li ) );
            for ( int p = 0; p < Model.Places.Count; p++ )
            {
                // A place takes the family of its anchor item's drop, and is emitted only when
                // that family is one of the model's vessel families.
                string fam = Out.LabelItem.TryGetValue( Model.Places[p], out int o )
                    && rows[rowFirst[o]].Drop != null
                    ? Model.FamilyOf( rows[rowFirst[o]].Drop ) : null;
                if ( fam != null && Model.VesselFamilies.Contains( fam ) )
                    Out.Places.Add( ( p, fam ) );
            }
            // Panels only need their group to have an anchor item; the row itself is not checked.
            for ( int k = 0; k < Model.Panels.Count; k++ )
                if ( Out.LabelItem.TryGetValue( Model.Panels[k], out int o ) )
                    Out.Panels.Add( ( k, o ) );
            return Out;
        }
        // Takes one item of every kind first, then fills in proportion.
        internal static List<T> StockSample<T>( List<T> items, int units,
            int slots, Func<T, string> kindOf )
        {
            // Returns the same list, not a copy, when there is nothing to thin or the slots don't
            // outnumber the units.
            if ( items.Count == 0 || units <= 0 || slots <= units )
                return items;
            var kinds = items.GroupBy( kindOf ).Select( g => g.ToList() ).ToList();
            // target is the share of units these items would get: ceil(units * items / slots), at
            // least one per kind (up to units) and at most units. For example, 10 items, 4 units
            // and 20 slots give ceil(2) = 2, which becomes 3 when there are 3 kinds.
            int target = PlanMath.Clamp( PlanMath.CeilToInt( (float)units * items.Count / slots ),
                PlanMath.Min( kinds.Count, units ), units );
            var take = kinds.Select( _ => 0 ).ToArray();
            int spare = target;
            // When the target is smaller than the number of kinds, the largest kinds get their
            // seat first; ties go by the order in which kinds first appear.
            foreach ( int k in Enumerable.Range( 0, kinds.Count )
                .OrderByDescending( k => kinds[k].Count ).ThenBy( k => k ) )
            {
                if ( spare <= 0 )
                    break;
                take[k] = 1;
                spare--;
            }
            // anchor is each kind's proportional share of the target. Each spare seat goes to the
            // kind furthest below its share that still has unused items. Ties keep the lower index
            // because the comparison is strict.
            float[] anchor = kinds.Select( g => (float)target * g.Count / items.Count ).ToArray();
            while ( spare-- > 0 )
            {
                int k = -1;
                float best = float.MinValue;
                for ( int i = 0; i < kinds.Count; i++ )
                    if ( take[i] < kinds[i].Count && anchor[i] - take[i] > best )
                    {
                        best = anchor[i] - take[i];
                        k = i;
                    }
                if ( k < 0 )
                    break;
                take[k]++;
            }
            // The output is grouped by kind, each kind contributing its first take[k] items in
            // input order; the caller re-sorts it.
            return kinds.SelectMany( ( g, k ) => g.Take( take[k] ) ).ToList();
        }
        /// <summary>
        /// Maps grid cell r*w+x to a unit. Rows of the grid take the units in descending height, w
        /// at a time, and within a row the cells run by descending x, then descending z. Returns
        /// null unless there is exactly one unit per cell.
        /// </summary>
        public static int[] GridOrder( List<Unit> Units, int w, int h )
        {
            if ( Units.Count != w * h )
                return null;
            var byHeight = Enumerable.Range( 0, Units.Count )
                .OrderByDescending( i => Units[i].Pos.y ).ToList();
            var result = new int[w * h];
            for ( int r = 0; r < h; r++ )
            {
                var shelf = byHeight
                    .Skip( r * w ).Take( w )
                    .OrderByDescending( i => Units[i].Pos.x )
                    .ThenByDescending( i => Units[i].Pos.z ).ToList();
                for ( int x = 0; x < w; x++ )
                    result[r * w + x] = shelf[x];
            }
            return result;
        }
        /// <summary>
        /// Fills slots from the bottom of the heap. The nth slot in slot order gets the nth lowest
        /// unit. Slots beyond the unit count stay -1, and units beyond the slot count are left
        /// unused.
        /// </summary>
        public static int[] HeapOrder( List<Unit> Units, List<( int x, int y )> slots )
        {
            // Heights are bucketed to twentieths, so near-equal heights compare by z then x. For
            // example, y 0.49 and 0.51 both round to 10.
            var byHeight = Enumerable.Range( 0, Units.Count )
                .OrderBy( i => PlanMath.Round( Units[i].Pos.y * 20 ) )
                .ThenByDescending( i => Units[i].Pos.z ).ThenByDescending( i => Units[i].Pos.x )
                .ToList();
            var result = Enumerable.Repeat( -1, slots.Count ).ToArray();
            // Slots are visited by descending row Y, and left to right within a row.
            var order = Enumerable.Range( 0, slots.Count )
                .OrderByDescending( i => slots[i].y ).ThenBy( i => slots[i].x ).ToList();
            for ( int n = 0; n < order.Count && n < byHeight.Count; n++ )
                result[order[n]] = byHeight[n];
            return result;
        }
        /// <summary>
        /// Assigns each item (types[i] at normalized position at[i]) a unit, grouping kinds into
        /// crates. It reruns Fill while extent checks show that joined kinds don't fit their bands.
        /// The refused set grows across passes; joined and passed are rebuilt on each pass.
        /// </summary>
        public static int[] ByGroup( Model m, List<string> types, List<V2> at, out GroupState state )
        {
            var refused = new HashSet<( string, int )>();
            var asked = new Dictionary<( string, int, int, bool ), float?>();
            var unitsOf = new Dictionary<int, List<int>>();
            var firstIndex = new Dictionary<string, int>( StringComparer.Ordinal );
            float? Ask( string t, int u, int k, bool mirrored )
            {
                // Per-unit queries (k < 0) are cached by unit. Cropped stack queries are cached
                // per group, using -1-group so the key can't collide with a non-negative unit
                // index; this matches ExtentKey's group form.
                var key = ( t, k >= 0 ? -1 - m.Units[u].Group : u, k, mirrored );
                if ( !asked.TryGetValue( key, out float? e ) )
                    asked[key] = e = m.Extent( t, u, k, mirrored );
                return e;
            }
            int FirstIndex( string t )
            {
                if ( !firstIndex.TryGetValue( t, out int i ) )
                    firstIndex[t] = i = types.IndexOf( t );
                return i;
            }
            // Predicts, before committing, whether kinds can share group g when it has total free
            // units. It lays them out as SplitShared would (caps, then edges) and tests every kind
            // against its band. A result of true is also given when there is no extent provider,
            // when there are too few units to give each kind one, or when every unit in the group
            // hangs.
            bool Foresee( List<string> kinds, int g, Dictionary<string, int> count, int total )
            {
                if ( m.Extent == null || total < kinds.Count )
                    return true;
                if ( !unitsOf.TryGetValue( g, out var units ) )
                    unitsOf[g] = units = Enumerable.Range( 0, m.Units.Count )
                        .Where( u => m.Units[u].Group == g ).ToList();
                if ( units.All( u => HungOn( m, m.Units[u] ) ) )
                    return true;
                int[] caps = Caps( total, kinds, count );
                int[] n = kinds.Select( ( t, j ) => PlanMath.Min( count[t], caps[j] ) ).ToArray();
                // Bands are handed out in order of each kind's first appearance in the item list,
                // rightmost band first.
                var order = Enumerable.Range( 0, kinds.Count )
                    .OrderBy( j => FirstIndex( kinds[j] ) ).ToList();
                float[] edge = Edges( units.Select( u => m.Units[u] ).ToList(),
                    order.Select( j => n[j] ).ToArray() );
                for ( int e = 0; e < order.Count; e++ )
                {
                    string kind = kinds[order[e]];
                    // edge[e+1] is the lower x bound and edge[e] the upper one. The band is
                    // boarded on each side that has a neighbouring kind.
                    var side = new PlanSplit( edge[e + 1], edge[e], e < order.Count - 1, e > 0 );
                    string layout = m.Crops == null ? null
                        : m.Crops.TryGetValue( kind, out var own ) ? own.HasValue ? kind : null
                        : m.Crops.TryGetValue( "_generic", out var generic ) && generic.HasValue ? "_generic" : null;
                    bool cropped = layout != null && m.CrateFloors is int floors && g >= 0 && g < floors;
                    bool fits = false;
                    // A kind fits if any one of its stacks fits. Cropped stacks are tested on the
                    // group's first unit, in plain or mirrored form; the others pass if any unit's
                    // own extent fits.
                    for ( int k = 0; k < n[order[e]] && !fits; k++ )
                        fits = cropped && k < m.Crops[layout].Value
                            ? Holds( Ask( kind, units[0], k, false ), side )
                                || Holds( Ask( kind, units[0], k, true ), side )
                            : units.Any( u => Holds( Ask( kind, u, -1, false ), side ) );
                    if ( !fits )
                        return false;
                }
                return true;
            }
            // Each rerun adds at least one new (kind, group) pair to refused, because a pair only
            // joins if it isn't already refused. The loop therefore ends once no failing join is
            // left.
            while ( true )
            {
                var joined = new List<( string, int )>();
                var passed = new HashSet<string>();
                int[] result = Fill( m, types, at, refused, joined, passed, Foresee, out state );
                // With no shared crate left, a pass that refused or turned down kinds still goes
                // on below, where they are reported as too wide.
                if ( state == null || m.Extent == null
                    || state.Split.Count == 0 && refused.Count == 0 && passed.Count == 0 )
                    return result;
                // Variants must match the ones Make will compute, so each mirrored check uses the
                // same orientation the stack will be drawn with.
                var variants = m.Crops != null ? CropVariants( m, types, result ) : null;
                var stacks = new Dictionary<( int, string ), int>();
                var fitted = new Dictionary<( int, string ), bool>();
                // Walks the assigned stacks of split crates, skipping hung units. Stacks are
                // counted per (group, kind) so crop stack k lines up with the drawing loop's
                // counter.
                for ( int j = 0; j < types.Count && j < m.Units.Count; j++ )
                {
                    int unit = result[j];
                    if ( unit < 0 || !state.Split.TryGetValue( unit, out PlanSplit side )
                        || HungOn( m, m.Units[unit] ) )
                        continue;
                    int group = m.Units[unit].Group;
                    var key = ( group, types[j] );
                    stacks.TryGetValue( key, out int k );
                    stacks[key] = k + 1;
                    string layout = m.Crops == null ? null
                        : m.Crops.TryGetValue( types[j], out var own ) ? own.HasValue ? types[j] : null
                        : m.Crops.TryGetValue( "_generic", out var generic ) && generic.HasValue ? "_generic" : null;
                    bool cropped = layout != null && m.CrateFloors is int floors
                        && group >= 0 && group < floors && k < m.Crops[layout].Value;
                    bool holds = Holds( Ask( types[j], unit, cropped ? k : -1,
                        cropped && variants.TryGetValue( group, out int v ) && v == 1 ), side );
                    // A (group, kind) counts as fitted if any of its stacks held, so one fitting
                    // stack is enough.
                    fitted[key] = holds || fitted.TryGetValue( key, out bool earlier ) && earlier;
                }
                var retry = new HashSet<( string, int )>();
                foreach ( var grp in fitted.GroupBy( kv => kv.Key.Item1 ).OrderBy( x => x.Key ) )
                {
                    var failed = grp.Where( kv => !kv.Value ).Select( kv => kv.Key.Item2 ).ToList();
                    if ( failed.Count == 0 )
                        continue;
                    // In a group with failures, the joined kinds that failed are refused. If the
                    // failures came only from original owners, the most recently joined kind is
                    // refused instead, to free up room.
                    var joinedHere = joined.Where( x => x.Item2 == grp.Key ).Select( x => x.Item1 ).ToList();
                    var drop = failed.Where( joinedHere.Contains ).ToList();
                    if ( drop.Count == 0 && joinedHere.Count > 0 )
                        drop.Add( joinedHere[joinedHere.Count - 1] );
                    foreach ( string t in drop )
                        retry.Add( ( t, grp.Key ) );
                }
                // Nothing more to refuse. Every kind ever refused or turned down by Foresee in
                // this pass is reported as too wide, and the last result stands.
                if ( retry.Count == 0 )
                {
                    foreach ( var pair in refused )
                        state.TooWide.Add( pair.Item1 );
                    state.TooWide.UnionWith( passed );
                    return result;
                }
                refused.UnionWith( retry );
            }
        }
        /// <summary>
        /// Gives each group a variant of 0 or 1. Groups are visited in ascending order, and each
        /// group's first-placed kind decides its variant. For example, three groups that all start
        /// with kind "a" get 0, 1 and 0, so repeats alternate. Groups never reached get no entry.
        /// </summary>
        private static Dictionary<int, int> CropVariants( Model m, List<string> kinds, int[] crates )
        {
            var firstKind = new SortedDictionary<int, string>();
            for ( int i = 0; i < kinds.Count && i < crates.Length; i++ )
            {
                if ( crates[i] < 0 || crates[i] >= m.Units.Count )
                    continue;
                int g = m.Units[crates[i]].Group;
                if ( g >= 0 && !firstKind.ContainsKey( g ) )
                    firstKind[g] = kinds[i];
            }
            var variant = new Dictionary<int, int>();
            var seen = new Dictionary<string, int>( StringComparer.Ordinal );
            foreach ( var kv in firstKind )
            {
                seen.TryGetValue( kv.Value, out int n );
                variant[kv.Key] = n % 2;
                seen[kv.Value] = n + 1;
            }
            return variant;
        }
        /// <summary>
        /// A null extent always fits. Otherwise the band has to take the extent from both ends,
        /// plus 0.04 on each boarded side. For example, with band 0..1 and width 0.3 boarded only
        /// on the high side, lo is 0.3 and hi is 0.66, so it fits; at width 0.5, lo is 0.5 and hi
        /// is 0.46, so it fails.
        /// </summary>
        private static bool Holds( float? e, PlanSplit s )
        {
            if ( !( e is float width ) )
                return true;
            float boarded = width + 0.04f;
            float lo = s.Lo + ( s.LoBoard ? boarded : width );
            float hi = s.Hi - ( s.HiBoard ? boarded : width );
            return !( lo > hi );
        }
        /// <summary>
        /// Only "bundle" units of a "meatrack" model count as hanging.
        /// </summary>
        private static bool HungOn( Model m, Unit u ) => m.Slug == "meatrack" && u.Kind == "bundle";
        /// <summary>
        /// One planning pass. Kinds first claim whole groups (by colour home, home item, or free
        /// group), leftover kinds may join groups under Foresee, then items are dealt units in
        /// order under per-kind caps. The pass ends with SplitShared. Returns null with a null
        /// state when the first unit has no group.
        /// </summary>
        private static int[] Fill( Model m, List<string> types, List<V2> at,
            HashSet<( string, int )> refused, List<( string, int )> joined, HashSet<string> passed,
            Func<List<string>, int, Dictionary<string, int>, int, bool> foresee, out GroupState state )
        {
            state = null;
            var Units = m.Units;
            if ( Units.Count == 0 || Units[0].Group < 0 )
                return null;
            // free lists every unit index per group. Its queues are never dequeued, so their
            // counts stay the group sizes.
            var free = Units.Select( ( u, i ) => ( u, i ) ).Where( x => x.u.Group >= 0 )
                .GroupBy( x => x.u.Group )
                .ToDictionary( g => g.Key, g => new Queue<int>( g.Select( x => x.i ) ) );
            // Groups are located by the mean position of their units. The bounding ranges of these
            // centres normalize the locations below.
            var centre = Units.Where( u => u.Group >= 0 ).GroupBy( u => u.Group )
                .ToDictionary( g => g.Key,
                    g => g.Aggregate( V3.zero, ( sum, u ) => sum + u.Pos ) / g.Count() );
            float x0 = centre.Values.Min( c => c.x );
            float x1 = centre.Values.Max( c => c.x );
            float y0 = centre.Values.Min( c => c.y );
            float y1 = centre.Values.Max( c => c.y );
            float z0 = centre.Values.Min( c => c.z );
            float z1 = centre.Values.Max( c => c.z );
            // spot maps each group to 0..1 coordinates: x runs from the highest x down, and the
            // second axis uses y (from the top) when groups spread more in height than in depth,
            // otherwise z.
            bool tall = y1 - y0 > z1 - z0;
            var spot = centre.ToDictionary( kv => kv.Key, kv => new V2(
                Ratio( x1 - kv.Value.x, x1 - x0 ),
                tall ? Ratio( y1 - kv.Value.y, y1 - y0 ) : Ratio( kv.Value.z - z0, z1 - z0 ) ) );
            // Hook groups consist only of hanging units and accept only kinds that can hang.
            var hooks = new HashSet<int>( centre.Keys.Where( k =>
                Units.Where( u => u.Group == k ).All( u => HungOn( m, u ) ) ) );
            // With homes, each group's distinct unit items are its home items; a group with more
            // than one becomes a planned pair, which is never split or shared.
            var homeOf = m.Homes
                ? Units.Where( u => u.Group >= 0 && u.Item != null ).GroupBy( u => u.Group )
                    .ToDictionary( g => g.Key,
                        g => new HashSet<string>( g.Select( u => u.Item ), StringComparer.Ordinal ) )
                : null;
            var PlannedPairs = new HashSet<int>();
            if ( homeOf != null )
                foreach ( var kv in homeOf )
                    if ( kv.Value.Count > 1 )
                        PlannedPairs.Add( kv.Key );
            bool perPlace = m.Places.Count > 0;
            string FamilyKey( string type ) => perPlace ? m.FamilyOf( type ) : null;
            // Units are queued by group and sub-key. With places, the sub-key is the unit's kind,
            // matched against the item's family. In planned pairs it is the unit's item, matched
            // against the item type. Otherwise it is null, so any unit in the group serves.
            string SubKey( int g, string type ) =>
                perPlace ? FamilyKey( type ) : PlannedPairs.Contains( g ) ? type : null;
            var freeBy = Units.Select( ( u, i ) => ( u, i ) ).Where( x => x.u.Group >= 0 )
                .GroupBy( x => ( x.u.Group,
                    perPlace ? x.u.Kind : PlannedPairs.Contains( x.u.Group ) ? x.u.Item : null ) )
                .ToDictionary( g => g.Key, g => new Queue<int>( g.Select( x => x.i ) ) );
            // Family matching applies only to "fletcher" and "apothecary" models without places.
            // Each group's stored value is the kind of its first unit that has a family.
            bool byFamily = !perPlace && ( m.KindSlug == "fletcher" || m.KindSlug == "apothecary" );
            var familyOf = byFamily
                ? Units.Where( u => u.Group >= 0 && Family( u.Kind, m.Ammo ) != null )
                    .GroupBy( u => u.Group ).ToDictionary( g => g.Key, g => g.First().Kind )
                : new Dictionary<int, string>();
            int[] result = Enumerable.Repeat( -1, types.Count ).ToArray();
            var count = new Dictionary<string, int>();
            var firstAt = new Dictionary<string, V2>();
            for ( int p = 0; p < types.Count; p++ )
            {
                count.TryGetValue( types[p], out int seen );
                count[types[p]] = seen + 1;
                if ( !firstAt.ContainsKey( types[p] ) )
                    firstAt[types[p]] = at[p];
            }
            // When any group's family is a soft family, picking retries without the strict family
            // match.
            bool soft = familyOf.Values.Any( softFamilies.Contains );
            // With homes, placement ignores distance and stack counts, so the result depends only
            // on the kinds present and not on where they sit.
            bool stable = m.Homes;
            bool CoinHome( int k ) => m.KindSlug == "treasure" && homeOf != null
                && homeOf.TryGetValue( k, out var items ) && items.Contains( "Coins" );
            // Strict mode also requires the type's family to match the group's stored kind. Groups
            // with no stored kind take only types that have no family.
            bool Accepts( string type, int k, bool strict )
            {
                if ( !CanHang( type ) && hooks.Contains( k ) )
                    return false;
                if ( !StorageReviewPolicy.CoinWellAllows( m.KindSlug, CoinHome( k ), type ) )
                    return false;
                if ( !strict || familyOf.Count == 0 )
                    return true;
                return familyOf.TryGetValue( k, out string fam )
                    ? fam == Family( type, m.Ammo )
                    : Family( type, m.Ammo ) == null;
            }
            // users counts how many present types could strictly use each group. Groups wanted by
            // fewer types are picked first, leaving contested groups for the types that need them.
            var users = free.Keys.ToDictionary( g => g, g => count.Keys.Count( t => Accepts( t, g, true ) ) );
            var claims = new Dictionary<string, List<int>>();
            var owner = new Dictionary<int, List<string>>();
            var colourHome = m.KindSlug == "fletcher" ? FletcherColours : null;
            // Keeps claims (type to groups) and owner (group to types) in step; a group with two
            // or more owners becomes a shared crate.
            void Claim( string type, int k )
            {
                if ( !claims.TryGetValue( type, out var mine ) )
                    claims[type] = mine = new List<int>();
                mine.Add( k );
                if ( !owner.TryGetValue( k, out var held ) )
                    owner[k] = held = new List<string>();
                held.Add( type );
            }
            float Distance( int g, string type ) => stable ? 0f : ( spot[g] - firstAt[type] ).sqrMagnitude;
            // Returns the best acceptable group, ranked by users, then the optional rank, then
            // squared distance from the type's first item, then group id; -1 if none.
            int Pick( string type, Func<int, bool> ok, Func<int, float> rank )
            {
                foreach ( bool strict in soft ? new[] { true, false } : new[] { true } )
                {
                    int best = free.Keys.Where( k => ok( k ) && Accepts( type, k, strict ) )
                        .OrderBy( k => users[k] )
                        .ThenBy( k => rank?.Invoke( k ) ?? 0f )
                        .ThenBy( k => Distance( k, type ) )
                        .ThenBy( k => k )
                        .DefaultIfEmpty( -1 ).First();
                    if ( best >= 0 )
                        return best;
                }
                return -1;
            }
            // Returns every acceptable group in preference order. The strict matches come first,
            // and any relaxed-only matches are appended after them.
            List<int> Ranked( string type, Func<int, bool> ok, Func<int, float> rank )
            {
                var found = new List<int>();
                foreach ( bool strict in soft ? new[] { true, false } : new[] { true } )
                    found.AddRange( free.Keys
                        .Where( k => !found.Contains( k ) && ok( k ) && Accepts( type, k, strict ) )
                        .OrderBy( k => users[k] )
                        .ThenBy( k => rank( k ) )
                        .ThenBy( k => Distance( k, type ) )
                        .ThenBy( k => k ).ToList() );
                return found;
            }
            // Place models deal whole places to kinds in family order. Each place holds PerPlace
            // stacks of that family, judged from the first place's queue.
            if ( perPlace )
            {
                string[] famOrder = m.FamilyOrder.Count > 0
                    ? m.FamilyOrder.ToArray() : new[] { "hanging", "jar", "crock", "basket" };
                var kinds = count.Keys.OrderBy( t =>
                {
                    int i = Array.IndexOf( famOrder, FamilyKey( t ) );
                    return i >= 0 ? i : famOrder.Length;
                } ).ThenBy( t => t, StringComparer.Ordinal ).ToList();
                var places = free.Keys.OrderBy( g => g ).ToList();
                int PerPlace( string t ) =>
                    Math.Max( 1, freeBy.TryGetValue( ( places[0], FamilyKey( t ) ), out var q ) ? q.Count : 1 );
                var want = kinds.ToDictionary( t => t, t => ( count[t] + PerPlace( t ) - 1 ) / PerPlace( t ) );
                // Trims the largest demand until the places suffice or every kind wants one. For
                // example, with 3 places and wants a:3 and b:1, a drops to 2. Kinds left when the
                // places run out claim nothing.
                while ( want.Values.Sum() > places.Count && want.Values.Any( n => n > 1 ) )
                    want[want.OrderByDescending( kv => kv.Value ).First().Key]--;
                int next = 0;
                foreach ( string t in kinds )
                    for ( int j = 0; j < want[t] && next < places.Count; j++ )
                        Claim( t, places[next++] );
            }
            var unplaced = new List<string>();
            var reach = count.Keys.ToDictionary( t => t, t => free.Keys.Count( g => Accepts( t, g, true ) ) );
            // A group is homed when it is the home, or fletcher colour group, of some type present
            // here; such groups are kept back from kinds that have no home.
            bool Homed( int k ) =>
                homeOf != null && homeOf.TryGetValue( k, out var items ) && items.Any( count.ContainsKey )
                || colourHome != null && colourHome.Any( kv => kv.Value == k && count.ContainsKey( kv.Key ) );
            // Types that are anyone's home item go first. Then come types with the fewest
            // acceptable groups, then (unless stable) the most stacks, then the earliest first
            // appearance.
            var sequence = !perPlace
                ? count.Keys
                    .OrderByDescending( t => homeOf != null && homeOf.Values.Any( items => items.Contains( t ) ) )
                    .ThenBy( t => reach[t] )
                    .ThenByDescending( t => stable ? 0 : count[t] )
                    .ThenBy( t => stable ? 0 : types.IndexOf( t ) )
                    .ThenBy( t => t, StringComparer.Ordinal ).ToList()
                : new List<string>();
            foreach ( string t in sequence )
            {
                int pick = -1;
                // A fletcher type takes its colour group if that group exists and is either
                // unowned or held by exactly one type of the same colour, so same-colour ammo
                // shares.
                if ( colourHome != null && colourHome.TryGetValue( t, out int colour ) && free.ContainsKey( colour )
                    && ( !owner.TryGetValue( colour, out var holders )
                        || holders.Count == 1 && colourHome.TryGetValue( holders[0], out int held ) && held == colour ) )
                    pick = colour;
                // Otherwise it takes a home group listing it that is unowned, or a planned pair
                // whose single owner is another of its home items.
                if ( pick < 0 )
                    pick = homeOf == null ? -1 : homeOf
                        .Where( kv => kv.Value.Contains( t ) && ( !owner.ContainsKey( kv.Key )
                            || kv.Value.Count > 1 && owner[kv.Key].Count == 1
                                && kv.Value.Contains( owner[kv.Key][0] ) ) )
                        .Select( kv => kv.Key ).DefaultIfEmpty( -1 ).First();
                if ( pick < 0 )
                    pick = Pick( t, g => !owner.ContainsKey( g ) && !Homed( g ), null );
                if ( pick < 0 )
                    pick = Pick( t, g => !owner.ContainsKey( g ), null );
                if ( pick >= 0 )
                    Claim( t, pick );
                else
                    unplaced.Add( t );
            }
            // Joining is skipped for models with liquids and for the "apothecary" slug, so there
            // unplaced kinds stay unplaced.
            if ( m.Liquids.Count == 0 && m.KindSlug != "apothecary" )
            {
                foreach ( string t in unplaced )
                {
                    bool Joinable( int g )
                    {
                        // Foresee is given the group's owners plus t, and the free units under t's
                        // sub-key. A refusal marks t as passed for the too-wide report.
                        if ( foresee == null || foresee( owner[g].Append( t ).ToList(), g, count,
                            freeBy.TryGetValue( ( g, SubKey( g, t ) ), out var q ) ? q.Count : 0 ) )
                            return true;
                        passed.Add( t );
                        return false;
                    }
                    int join = -1;
                    // First choice is a single-owner crate, smallest owner stack count first.
                    foreach ( int crate in Ranked( t,
                        g => owner.TryGetValue( g, out var held ) && held.Count == 1 && !refused.Contains( ( t, g ) ),
                        g => count[owner[g][0]] ) )
                        if ( Joinable( crate ) )
                        {
                            join = crate;
                            break;
                        }
                    // Crates that already hold two or more kinds are used only without homes or
                    // colours, and need at least two units per kind after joining. For example, 2
                    // owners need 6 units. The rank counts owners times 1000 plus their stacks, so
                    // fewer kinds always wins.
                    if ( join < 0 && homeOf == null && colourHome == null )
                        foreach ( int crate in Ranked( t,
                            g => owner.TryGetValue( g, out var held ) && held.Count >= 2
                                && !PlannedPairs.Contains( g ) && !refused.Contains( ( t, g ) )
                                && !( free[g].Count < 2 * ( held.Count + 1 ) ),
                            g => owner[g].Count * 1000f + owner[g].Sum( x => count[x] ) ) )
                            if ( Joinable( crate ) )
                            {
                                join = crate;
                                break;
                            }
                    if ( join >= 0 )
                    {
                        Claim( t, join );
                        joined.Add( ( t, join ) );
                    }
                }
            }
            // Shared crates (not planned pairs) with at least one unit per kind get per-kind caps
            // from Caps. Crates with too few units are left uncapped.
            var cap = new Dictionary<( int, string ), int>();
            var used = new Dictionary<( int, string ), int>();
            foreach ( var shared in owner.Where( kv => kv.Value.Count >= 2 && !PlannedPairs.Contains( kv.Key ) ) )
            {
                var kinds = shared.Value;
                int room = freeBy.TryGetValue( ( shared.Key, FamilyKey( kinds[0] ) ), out var q ) ? q.Count : 0;
                if ( room < kinds.Count )
                    continue;
                int[] caps = Caps( room, kinds, count );
                for ( int j = 0; j < kinds.Count; j++ )
                    cap[( shared.Key, kinds[j] )] = caps[j];
            }
            bool HasRoom( int g, string type ) =>
                freeBy.TryGetValue( ( g, SubKey( g, type ) ), out var q ) && q.Count > 0;
            bool UnderCap( int g, string type ) => HasRoom( g, type )
                && ( !cap.TryGetValue( ( g, type ), out int most )
                    || ( used.TryGetValue( ( g, type ), out int n ) ? n : 0 ) < most );
            // Deals units in item order. Each item goes to its first claimed group that is under
            // cap and has room, else to a newly claimed free group, else it stays -1.
            for ( int i = 0; i < types.Count; i++ )
            {
                if ( !claims.TryGetValue( types[i], out var mine ) )
                    continue;
                string type = types[i];
                int g = mine.Where( k => UnderCap( k, type ) ).DefaultIfEmpty( -1 ).First();
                if ( g < 0 )
                {
                    g = Pick( type, k => !owner.ContainsKey( k ) && HasRoom( k, type ), null );
                    if ( g >= 0 )
                        Claim( type, g );
                }
                if ( g < 0 )
                    continue;
                result[i] = freeBy[( g, SubKey( g, type ) )].Dequeue();
                used[( g, type )] = ( used.TryGetValue( ( g, type ), out int n ) ? n : 0 ) + 1;
            }
            // A type's home is its first claimed group; SplitShared uses that group's spot to
            // order bands.
            var homes = claims.ToDictionary( kv => kv.Key, kv => kv.Value[0] );
            state = new GroupState { PlannedPairs = PlannedPairs };
            SplitShared( m, types, result, homes, spot, state );
            return result;
        }
        /// <summary>
        /// Divides total units among the kinds of one crate.
        /// </summary>
        private static int[] Caps( int total, List<string> kinds, Dictionary<string, int> count )
        {
            if ( kinds.Count == 2 )
            {
                string first = kinds[0];
                string second = kinds[1];
                // With two kinds, each gets at least 20 percent (capped by its own count) and the
                // rest follows the stack ratio. For example, total 10 with counts 9 and 1 gives
                // least 2 and rest round(1) = 1, clamped to 1..8, so caps are 9 and 1. The two
                // caps always sum to total.
                int least = PlanMath.Max( 1, PlanMath.CeilToInt( total * 0.2f ) );
                int rest = PlanMath.Clamp(
                    PlanMath.RoundToInt( (float)total * count[second] / ( count[first] + count[second] ) ),
                    PlanMath.Min( count[second], least ), total - PlanMath.Min( count[first], least ) );
                return new[] { total - rest, rest };
            }
            // With more kinds, each starts at its floor share of 40 percent split evenly, no more
            // than its count. Spare units then go to whoever is furthest below its proportional
            // anchor. Caps can sum below total when every kind reaches its count.
            int floor = PlanMath.Max( 1, PlanMath.FloorToInt( total * 0.4f / kinds.Count ) );
            int[] caps = kinds.Select( t => PlanMath.Min( count[t], floor ) ).ToArray();
            int spare = total - caps.Sum();
            int all = kinds.Sum( t => count[t] );
            float[] anchor = kinds.Select( t => (float)total * count[t] / all ).ToArray();
            for ( ; spare > 0; spare-- )
            {
                int k = -1;
                float best = float.MinValue;
                for ( int i = 0; i < kinds.Count; i++ )
                    if ( caps[i] < count[kinds[i]] && anchor[i] - caps[i] > best )
                    {
                        best = anchor[i] - caps[i];
                        k = i;
                    }
                if ( k < 0 )
                    break;
                caps[k]++;
            }
            return caps;
        }
        /// <summary>
        /// Splits the crate's x extent from right to left into one band per kind, sized by count.
        /// Every share is at least 0.15 (for more than two kinds, at most 0.6/n) and the shares are
        /// then normalized.
        /// </summary>
        private static float[] Edges( List<Unit> all, int[] n )
        {
            float right = all.Max( u => u.Pos.x + u.Box.x / 2f );
            float left = all.Min( u => u.Pos.x - u.Box.x / 2f );
            float least = n.Length == 2 ? 0.15f : PlanMath.Min( 0.15f, 0.6f / n.Length );
            float[] share = n.Select( c => PlanMath.Max( least, (float)c / n.Sum() ) ).ToArray();
            float sum = share.Sum();
            float[] edge = new float[n.Length + 1];
            edge[0] = right;
            for ( int i = 0; i < n.Length; i++ )
                edge[i + 1] = (float)( edge[i] - ( (double)right - left ) * share[i] / sum );
            // The last edge is set exactly to left so rounding never leaves a gap.
            edge[n.Length] = left;
            return edge;
        }
        /// <summary>
        /// For each group holding two or more distinct kinds (planned pairs excepted), reassigns
        /// its stacks to units within x bands. It records each unit's band in Split and adds
        /// dividers between bands.
        /// </summary>
        private static void SplitShared( Model m, List<string> types, int[] result,
            Dictionary<string, int> home, Dictionary<int, V2> spot, GroupState state )
        {
            var Units = m.Units;
            var PlannedPairs = state.PlannedPairs;
            var dividers = state.Dividers;
            var split = state.Split;
            foreach ( var crate in Enumerable.Range( 0, types.Count ).Where( i => result[i] >= 0 )
                .GroupBy( i => Units[result[i]].Group )
                .Where( g => g.Select( i => types[i] ).Distinct().Count() >= 2 && !PlannedPairs.Contains( g.Key ) ) )
            {
                // Kinds are ordered by their home group's spot x, ties in first appearance.
                // Because spot x falls as world x rises, a kind whose home lies further in +x
                // takes a band further right.
                var kinds = crate.Select( i => types[i] ).Distinct().Select( ( t, index ) => ( t, index ) )
                    .OrderBy( x => spot[home[x.t]].x ).ThenBy( x => x.index ).Select( x => x.t ).ToList();
                int[] counts = kinds.Select( t => crate.Count( i => types[i] == t ) ).ToArray();
                var units = Units.Select( ( u, index ) => ( u, index ) ).Where( x => x.u.Group == crate.Key ).ToList();
                var all = units.Select( x => x.u ).ToList();
                float[] edge = Edges( all, counts );
                // A unit belongs to band j when its centre x lies in (edge[j+1], edge[j]]. The
                // last band also takes anything at or below its lower edge.
                var queues = Enumerable.Range( 0, kinds.Count ).Select( j => new Queue<int>( units
                    .Where( x => x.u.Pos.x <= edge[j] && ( x.u.Pos.x > edge[j + 1] || j == kinds.Count - 1 ) )
                    .Select( x => x.index ) ) ).ToArray();
                foreach ( int v in crate )
                {
                    int w = kinds.IndexOf( types[v] );
                    // When its own band runs out, a stack borrows from the fullest other band. If
                    // every band is empty, the stack loses its unit and becomes -1.
                    var queue = queues[w].Count > 0 ? queues[w] : queues.OrderByDescending( q => q.Count ).First();
                    result[v] = queue.Count > 0 ? queue.Dequeue() : -1;
                    if ( result[v] >= 0 )
                        split[result[v]] = new PlanSplit( edge[w + 1], edge[w], w < kinds.Count - 1, w > 0 );
                }
                float z0 = all.Min( u => u.Pos.z - u.Box.z / 2f );
                float z1 = all.Max( u => u.Pos.z + u.Box.z / 2f );
                float y0 = all.Min( u => u.Pos.y - u.Box.y / 2f );
                // Divider height spans the crate's boxes, reaching at least 0.3 above the bottom
                // and 0.05 above the top box.
                float y1 = PlanMath.Max( y0 + 0.3f, all.Max( u => u.Pos.y + u.Box.y / 2f ) + 0.05f );
                // These slugs keep their band splits but get no divider boards.
                if ( m.KindSlug == "fletcher" || m.KindSlug == "hiderack" || m.KindSlug == "jeweller" )
                    continue;
                float thick = m.KindSlug == "rootbin" ? 0.4f : 1f;
                // Boards sit at each inner edge. With more than two kinds they are added only when
                // the model allows many-kind boards.
                if ( kinds.Count <= 2 || m.ManyKindBoards )
                    for ( int b = 1; b < kinds.Count; b++ )
                        dividers.Add( new Divider { X = edge[b], Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1, Thick = thick } );
            }
        }
        /// <summary>
        /// Grid cell to unit index, set only for grid plans.
        /// </summary>
        public int[] Grid;
        /// <summary>
        /// Unit index (or -1) per position in Items, from the heap or group path.
        /// </summary>
        public int[] Crates;
        public int Unseen;
        /// <summary>
        /// Group to 0 or 1 orientation from CropVariants; null without crops or crates.
        /// </summary>
        public Dictionary<int, int> CropVariant;
        public GroupState State;
        public bool Dividers;
        /// <summary>
        /// Items holds row indices in plan order, after any repeats or thinning. Assigned gives the
        /// unit index for each of them, or -1.
        /// </summary>
        public List<int> Items = new List<int>(), Assigned = new List<int>();
        public Dictionary<int, PlanSplit> Split = new Dictionary<int, PlanSplit>();
        public bool Topless;
        public int PerStack = 1;
        public List<Stack> Stacks = new List<Stack>();
        /// <summary>
        /// Group id to the position in Items of the first drawn stack in that group.
        /// </summary>
        public Dictionary<int, int> LabelItem = new Dictionary<int, int>();
        public sealed class Unit
        {
            public V3 Pos, Box;
            public string Kind, Item;
            public int Copies;
            /// <summary>
            /// Group -1 means the unit belongs to no crate; Fill needs the first unit grouped to
            /// run at all.
            /// </summary>
            public int Group = -1;
        }
        public sealed class Model
        {
            public string Title, Slug, KindSlug;
            public bool Homes, KindPerBay, Display, Mirror, Heap;
            public Dictionary<string, int?> Crops;
            public int? CrateFloors;
            public bool ManyKindBoards;
            /// <summary>
            /// Each entry is a group and an item name; a null item matches any drop in that group.
            /// </summary>
            public List<(int, string)> Liquids = new List<(int, string)>();
            public List<int> Labels = new List<int>();
            public List<int> Places = new List<int>();
            public List<int> Panels = new List<int>();
            public List<int> Bands = new List<int>();
            public List<int> Bindings = new List<int>();
            public Dictionary<string, string> ItemFamily = new Dictionary<string, string>( StringComparer.Ordinal );
            public List<string> FamilyOrder = new List<string>();
            public List<string> VesselFamilies = new List<string>();
            /// <summary>
            /// Band bounds used when no crate pass produced a split.
            /// </summary>
            public Dictionary<int, PlanSplit> PriorSplit = new Dictionary<int, PlanSplit>();
            public List<Unit> Units = new List<Unit>();
            public System.Func<string, string> Ammo;
            /// <summary>
            /// An explicit override wins. Otherwise the item's own family is used if it is a vessel
            /// family. Failing that, the first listed family order, then the first vessel family,
            /// then "crock".
            /// </summary>
            public string FamilyOf( string item ) => item != null
                && ItemFamily.TryGetValue( item, out string overridden ) ? overridden
                : UnitPlan.Family( item, Ammo ) is string s && VesselFamilies.Contains( s ) ? s
                : FamilyOrder.FirstOrDefault() ?? VesselFamilies.FirstOrDefault() ?? "crock";
            /// <summary>
            /// Per-unit extents are keyed by unit. Cropped stacks are keyed by group and stack
            /// number, with a mirrored suffix, so every unit in a group shares them.
            /// </summary>
            public string ExtentKey( int unit, int k, bool mirrored ) => k < 0
                ? $"unit {unit}"
                : $"crate {Units[unit].Group} stack {k}{(mirrored ? " mirrored" : "")}";
            /// <summary>
            /// Returns an item kind's extent at a unit, cropped stack number (or -1) and
            /// orientation. A null result counts as fitting.
            /// </summary>
            public System.Func<string, int, int, bool, float?> Extent;
        }
        public sealed class Row
        {
            public string Kind;
            public string Drop;
            public int Stack, Max, X, Y;
        }
        /// <summary>
        /// Everything Make reads: grid size, per-stack triangle budget, rows, and callbacks for
        /// looks and part triangles.
        /// </summary>
        public sealed class Inputs
        {
            public int Width, Height, MaxTrisPerStack;
            public Model Model;
            public List<Row> Rows = new List<Row>();
            public System.Func<int, int?> Look;
            public System.Func<int, int?> PartsTris;
            public Dictionary<string, int?> Looks, Parts;
            public Dictionary<string, string> Ammos;
            public Dictionary<string, Dictionary<string, float?>> Extents;
            /// <summary>
            /// Wraps Look, PartsTris, the model's Ammo and Extent so every answer is also stored,
            /// keyed by drop, ammo name, or kind and ExtentKey. Rows sharing a drop share one
            /// entry, and the last answer wins. Call it before Make so the capture covers the run.
            /// </summary>
            public void Record()
            {
                var look = Look;
                var parts = PartsTris;
                var ammo = Model.Ammo;
                Looks = new Dictionary<string, int?>( StringComparer.Ordinal );
                Parts = new Dictionary<string, int?>( StringComparer.Ordinal );
                Ammos = new Dictionary<string, string>( StringComparer.Ordinal );
                Look = r =>
                {
                    int? v = look( r );
                    if ( Rows[r].Drop != null )
                        Looks[Rows[r].Drop] = v;
                    return v;
                };
                PartsTris = r =>
                {
                    int? v = parts( r );
                    if ( Rows[r].Drop != null )
                        Parts[Rows[r].Drop] = v;
                    return v;
                };
                Model.Ammo = s =>
                {
                    var a = ammo( s );
                    Ammos[s] = a;
                    return a;
                };
                var extent = Model.Extent;
                var model = Model;
                // Extents stays null when there is no extent provider, and Replay then restores
                // the absence.
                Extents = extent == null ? null : new Dictionary<string, Dictionary<string, float?>>( StringComparer.Ordinal );
                if ( extent != null )
                    Model.Extent = ( t, u, k, mirrored ) =>
                    {
                        float? e = extent( t, u, k, mirrored );
                        if ( !Extents.TryGetValue( t, out var d ) )
                            Extents[t] = d = new Dictionary<string, float?>( StringComparer.Ordinal );
                        d[model.ExtentKey( u, k, mirrored )] = e;
                        return e;
                    };
            }
            /// <summary>
            /// Serves only captured values. Any call not captured throws KeyNotFoundException; rows
            /// without a drop give null, and a capture made without an extent provider replays
            /// without one.
            /// </summary>
            public void Replay()
            {
                int? Recorded( Dictionary<string, int?> d, string what, int r ) =>
                    Rows[r].Drop == null ? (int?)null
                    : d.TryGetValue( Rows[r].Drop, out var v ) ? v
                    : throw new KeyNotFoundException(
                        $"{what} of {Rows[r].Drop}: not in the capture" );
                Look = r => Recorded( Looks, "look", r );
                PartsTris = r => Recorded( Parts, "parts_tris", r );
                // Ammo answers are looked up by the exact name asked, with ordinal comparison.
                Model.Ammo = s => Ammos.TryGetValue( s, out var a ) ? a
                    : throw new KeyNotFoundException( $"ammo of {s}: not in the capture" );
                var model = Model;
                Model.Extent = Extents == null ? null : ( t, u, k, mirrored ) => Extents != null
                    && Extents.TryGetValue( t, out var ofT )
                    && ofT.TryGetValue( model.ExtentKey( u, k, mirrored ), out float? m ) ? m
                    : throw new KeyNotFoundException(
                        $"extent of {t} at {model.ExtentKey( u, k, mirrored )}: not in the capture" );
            }
        }
        /// <summary>
        /// None stays on stacks drawn only as liquid. Undrawn marks stacks with no look or no
        /// copies.
        /// </summary>
        public enum Draw
        {
            None, Crop, Copies, Undrawn
        }
        public sealed class Stack
        {
            public int Item, Unit;
            public Draw Draw = Draw.None;
            /// <summary>
            /// Liquid is the index into the model's liquid list, or -1. K is the stack's crop
            /// number within its key.
            /// </summary>
            public int Liquid = -1, K;
            public string Layout;
            public int Variant;
            public int Cap;
            public int N;
            public bool Hang, Bind;
        }
        public sealed class Divider
        {
            public float X, Y0, Y1, Z0, Z1, Thick;
        }
        /// <summary>
        /// Each entry is a liquid index, the base level, and the depth within the group's 0..1
        /// fill.
        /// </summary>
        public List<( int, float, float )> Liquids = new List<( int, float, float )>();
        public List<( int, int )> Labels = new List<( int, int )>();
        public List<( int, string )> Places = new List<( int, string )>();
        public List<( int, int )> Panels = new List<( int, int )>();
        public List<( int, int )> Bands = new List<( int, int )>();
        public int Shown;
        public string Order = "none";
        /// <summary>
        /// Crate pass results: planned pairs, divider boards, each split unit's band, and the kinds
        /// reported as too wide.
        /// </summary>
        public sealed class GroupState
        {
            public HashSet<int> PlannedPairs = new HashSet<int>();
            public List<Divider> Dividers = new List<Divider>();
            public Dictionary<int, PlanSplit> Split = new Dictionary<int, PlanSplit>();
            public HashSet<string> TooWide = new HashSet<string>();
        }
        /// <summary>
        /// Fixed item-to-family table, consulted by Family before the ammo callback.
        /// </summary>
        static readonly Dictionary<string, string> apothecary = new Dictionary<string, string>( StringComparer.Ordinal )
        {
            ["Feathers"] = "hanging", ["WolfHairBundle"] = "hanging", ["ElakingHairBundle"] = "hanging",
            ["MooseSinew"] = "hanging", ["MorgenSinew"] = "hanging",
            ["GreydwarfEye"] = "jar", ["RoyalJelly"] = "jar", ["Ectoplasm"] = "jar",
            ["GiantBloodSack"] = "jar", ["DragonTear"] = "jar", ["AskBladder"] = "jar",
            ["Needle"] = "crock", ["WolfFang"] = "crock", ["WolfClaw"] = "crock",
            ["SurtlingCore"] = "crock", ["Mandible"] = "crock", ["MorgenHeart"] = "crock",
            ["Bilebag"] = "crock",
            ["Chitin"] = "basket", ["Carapace"] = "basket", ["SerpentScale"] = "basket",
            ["BonemawSerpentScale"] = "basket", ["BjornPaw"] = "basket", ["CelestialFeather"] = "basket",
        };
        static readonly HashSet<string> softFamilies = new HashSet<string>( new string[] { "hanging", "jar", "crock", "basket" } );
        /// <summary>
        /// Item name to preferred group id for fletcher models. Names sharing an id may share that
        /// group's crate.
        /// </summary>
        static readonly Dictionary<string, int> FletcherColours = new Dictionary<string, int>( StringComparer.Ordinal )
        {
            ["ArrowWood"] = 0, ["ArrowSilver"] = 0, ["ArrowNeedle"] = 0,
            ["ArrowFrost"] = 1, ["ArrowIron"] = 1,
            ["ArrowPoison"] = 2,
            ["ArrowFire"] = 3, ["ArrowCharred"] = 3,
            ["ArrowObsidian"] = 4, ["ArrowFlint"] = 4,
            ["ArrowBronze"] = 5, ["ArrowCarapace"] = 5,
            ["BoltBone"] = 6, ["BoltCarapace"] = 6,
            ["BoltIron"] = 7, ["BoltBlackmetal"] = 7, ["BoltCharred"] = 7,
            ["BombBile"] = 8, ["BombOoze"] = 8,
            ["BombLava"] = 9, ["BombSmoke"] = 9, ["Dynamite"] = 9,
            ["VAArrowBone"] = 0, ["VAarrow_surtling_fire"] = 3, ["VAArrowGreenMetal"] = 4,
            ["VAChitinArrow"] = 5, ["VAArrowAncient"] = 5,
            ["VABoltWood"] = 6, ["VABoltCoreWood"] = 6, ["VABoltNeedle"] = 6, ["VAbolt_bronze"] = 6, ["VAbolt_poison"] = 6,
            ["VAbolt_frost"] = 6,
            ["VAFireBolt"] = 7, ["VASurtlingBolt"] = 7, ["VAObsidianBolt"] = 7,
        };
        /// <summary>
        /// Resolves a family name. Null and soft family names are returned as is; then the fixed
        /// table, the ammo callback, and finally "Arrow", "Bolt" or "Bomb" prefixes (ignoring case)
        /// or the exact names listed are tried. Anything else gets null.
        /// </summary>
        public static string Family( string prefabOrKind, System.Func<string, string> ammo )
        {
            if ( prefabOrKind == null || softFamilies.Contains( prefabOrKind ) )
                return prefabOrKind;
            if ( apothecary.TryGetValue( prefabOrKind, out var f ) )
                return f;
            string ammoFamily = ammo( prefabOrKind );
            if ( ammoFamily != null )
                return ammoFamily;
            if ( prefabOrKind.StartsWith( "Arrow", StringComparison.OrdinalIgnoreCase ) || prefabOrKind == "arrow" )
                return "arrow";
            if ( prefabOrKind.StartsWith( "Bolt", StringComparison.OrdinalIgnoreCase ) || prefabOrKind == "bolt" )
                return "bolt";
            if ( prefabOrKind.StartsWith( "Bomb", StringComparison.OrdinalIgnoreCase )
                || prefabOrKind == "Dynamite" || prefabOrKind == "bomb" )
                return "bomb";
            return null;
        }
        /// <summary>
        /// Returns 0.5 for spans of 0.001 or less so that groups with no spread sit in the middle.
        /// </summary>
        internal static float Ratio( float a, float span ) => span > 0.001f ? a / span : 0.5f;
        internal static bool CanHang( string type ) => StorageReviewPolicy.CanHangMeat( type );
    }
}
