/*
 * Turns a parsed JSON document of dictionaries, lists, doubles and strings into storage placement
 * data. Parse picks a unit list, preferring a named piece's units over several top-level keys, and
 * for each unit builds copies with alignment, fit, anchoring and layer settings. ParseCrops reads
 * per-crop stack layouts plus per-index floor centres from either of two document shapes. The
 * small readers at the end return null on a missing key or wrong type, which lets the ?? chains
 * fall through to defaults.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse;

internal static class Anchors
{
    /// <summary>
    /// Returns null without "item_rotation". Each entry whose value reads as a three-number Euler
    /// array becomes a rotation, and other entries are skipped. Every unit built by Parse shares
    /// this one dictionary.
    /// </summary>
    private static Dictionary<string, Quaternion> ItemRotations(Dictionary<string, object> doc)
    {
        var p = Json.Obj(doc, "item_rotation"); if (p == null) return null;
        var d = new Dictionary<string, Quaternion>(System.StringComparer.Ordinal);
        foreach (var kv in p) { var e = V(p, kv.Key); if (e.HasValue) d[kv.Key] = Quaternion.Euler(e.Value); }
        return d;
    }

    public static List<StoreUnit> Parse(Dictionary<string, object> doc, string piece)
    {
        List<object> a = null;
        if (piece != null)
        {
            var pieces = Json.Obj(doc, "pieces");
            var one = pieces != null ? Json.Obj(pieces, piece) : null;
            if (one != null) a = List(one, "units");
        }
        // Reached when no piece was given, the piece is absent, or it has no "units" list. The
        // top-level keys are tried in this order.
        a ??= List(doc, "units") ?? List(doc, "units_data") ?? List(doc, "units_list") ?? List(doc, "places");
        if (a == null) return null;
        var list = new List<StoreUnit>();
        var itemRot = ItemRotations(doc);
        foreach (var ao in a)
        {
            // Entries that are not dictionaries produce no unit.
            if (ao is not Dictionary<string, object> e) continue;
            var u = new StoreUnit { ItemRot = itemRot };
            u.Pos = V(e, "position") ?? V(e, "position_unity") ?? Vector3.zero;
            u.Rot = E(e, "rotation") ?? E(e, "rotation_euler") ?? E(e, "rotation_euler_deg") ?? Quaternion.identity;
            u.Box = V(e, "box") ?? V(e, "box_size") ?? Vector3.one * 0.2f;
            // Demo prefers "render_item" while Item below prefers "item", so the two differ only
            // when both keys are present.
            u.Demo = S(e, "render_item") ?? S(e, "example_item") ?? S(e, "item");
            // Num reads null when "compartment" is a list, so Cell handles that case: [3, 2] gives
            // 3 + 16 * 2 = 35. With no usable key, Group is -1.
            u.Group = (int)(Num(e, "crate") ?? Num(e, "bay") ?? Num(e, "bin") ?? Num(e, "compartment") ?? Cell(e, "compartment") ?? -1);
            u.Kind = S(e, "kind");
            u.Item = S(e, "item") ?? S(e, "render_item");
            var layout = Json.Obj(e, "layout");
            foreach (var cdo in List(e, "copies") ?? new List<object>())
            {
                if (cdo is not Dictionary<string, object> cd) continue;
                u.Copies.Add(Copy(cd, u, layout));
            }
            list.Add(u);
        }
        return list;
    }

    private static StoreCopy Copy(Dictionary<string, object> cd, StoreUnit u, Dictionary<string, object> layout)
    {
        var c = new StoreCopy
        {
            Offset = V(cd, "offset") ?? V(cd, "local_position") ?? Vector3.zero,
            Rot = Q(cd, "rot_quat") ?? Q(cd, "quat_xyzw") ?? Q(cd, "rot_quat_xyzw") ?? E(cd, "rot_euler") ?? E(cd, "euler") ?? E(cd, "rot_euler_deg") ?? E(cd, "rotation") ?? Quaternion.identity,
        };
        // A missing "align" leaves a null, which matches no branch.
        cd.TryGetValue("align", out var a);
        // An object form sets Axes and replaces the Rot read above with its then-rotate value.
        // "long_x" only sets the mode. "long_axis_x" rebuilds Rot from "euler", for example yaw
        // 100 becomes Repeat(145, 90) - 45 = 10.
        if (a is Dictionary<string, object> o) { c.Align = Align.Axes; c.LongTo = V(o, "long_axis_to") ?? Vector3.right; c.ThinTo = V(o, "thin_axis_to") ?? Vector3.up; c.Rot = Q(o, "then_rotate_quat_xyzw") ?? E(o, "then_rotate_euler_zxy") ?? Quaternion.identity; }
        else if (a is "long_x") c.Align = Align.LongX;
        // yaw is folded into [-45, 45]
        else if (a as string == "long_axis_x") { c.Align = Align.LongYaw; var eu = V(cd, "euler") ?? Vector3.zero; c.Rot = Quaternion.Euler(eu.x, Mathf.Repeat(eu.y + 45f, 90f) - 45f, eu.z); }
        // Fit priority is a longest length, then "fit_box", then the unit's layout, then "scale",
        // and finally the whole unit box.
        var longest = Num(cd, "fit_longest_m") ?? Num(cd, "longest_m");
        if (longest != null) { c.Fit = Fit.Longest; c.Longest = longest.Value; }
        else if (V(cd, "fit_box") is { } fb) { c.Fit = Fit.Box; c.FitBox = fb; c.Bottom = true; }
        else if (layout != null)
        {
            // Counts below 1 are raised to 1. For box (0.5, 0.3, 0.4) with 2 cols, 2 rows, 3
            // layers and pitch 0.5, FitBox is (0.24, 0.15, 0.192).
            var cols = Mathf.Max(1f, Num(layout, "cols") ?? 1f); var rows = Mathf.Max(1f, Num(layout, "rows") ?? 1f);
            var layers = Mathf.Max(1f, Num(layout, "layers") ?? 1f); var pitch = Num(layout, "pitch_frac") ?? 1f;
            c.Fit = Fit.Box; c.FitBox = new Vector3(u.Box.x / cols * 0.96f, u.Box.y / (1f + (layers - 1f) * pitch), u.Box.z / rows * 0.96f); c.Bottom = true;
            c.FitAfterRotation = true;
            c.Pitch = pitch;
        }
        else if (Num(cd, "scale") is { } fs) { c.Fit = Fit.Volume; c.Scale = fs; }
        else { c.Fit = Fit.Box; c.FitBox = u.Box; }
        // A string anchor overrides the Bottom set by "fit_box" or a layout. A "back..." value
        // clears Bottom and sets Back. Non-string values change nothing.
        if (cd.TryGetValue("anchor", out var an) && an is string ans)
        {
            c.Bottom = ans.StartsWith("bottom", System.StringComparison.Ordinal);
            c.Back = ans.StartsWith("back", System.StringComparison.Ordinal);
        }
        // The hint forces a pitch even for a copy with no layout.
        if (cd.ContainsKey("layer_pitch_hint")) c.Pitch = 0.93f;
        // A positive pitch makes the copy layered, and its vertical offset is dropped. A
        // pitch_frac of zero or below leaves Layer at 0 and keeps the offset.
        if (c.Pitch > 0f) { c.Layer = Mathf.RoundToInt(Num(cd, "layer") ?? 0f); c.Offset.y = 0f; }
        return c;
    }

    /// <summary>
    /// Null when the key is missing or its value is not a list.
    /// </summary>
    private static List<object> List(Dictionary<string, object> d, string k)
        => d != null && d.TryGetValue(k, out var v) ? v as List<object> : null;

    private static float? Cell(Dictionary<string, object> d, string k)
    {
        var c = List(d, k);
        // Needs at least two elements; Convert.ToSingle throws on values it cannot convert.
        return c is { Count: >= 2 } ? System.Convert.ToSingle(c[0]) + 16f * System.Convert.ToSingle(c[1]) : null;
    }

    public static Dictionary<string, CropLayout> ParseCrops(Dictionary<string, object> doc,
        out List<Vector3> floors, out List<Quaternion> turns)
    {
        // Both out values stay null on every null return.
        floors = null; turns = null;
        var absolute = false;
        // In the first shape turns stays null. Each floor entry must have at least three
        // convertible elements, or indexing throws.
        if (Json.Obj(doc, "crop_layouts") is { } pal && List(doc, "crate_floor_centres") is { } cs)
            floors = cs.OfType<List<object>>().Select(f => new Vector3(System.Convert.ToSingle(f[0]), System.Convert.ToSingle(f[1]), System.Convert.ToSingle(f[2]))).ToList();
        else
        {
            if (Json.Obj(doc, "hide_layouts") is { } hid && List(doc, "bays") is { } bays)
            {
                List<Dictionary<string, object>> bs = bays.OfType<Dictionary<string, object>>()
                    .Where(b => Num(b, "bay") != null && V(b, "floor_centre") != null).ToList();
                // Only bays with a numeric "bay" and a three-number "floor_centre" count.
                if (bs.Count == 0) return null;
                // Sized by the highest bay: bays 0 and 3 give four slots, and slots 1 and 2 keep
                // zero and identity.
                var n = bs.Max(b => (int)Num(b, "bay")!.Value) + 1;
                floors = Enumerable.Repeat(Vector3.zero, n).ToList();
                turns = Enumerable.Repeat(Quaternion.identity, n).ToList();
                foreach (var b in bs)
                {
                    var i = (int)Num(b, "bay")!.Value;
                    floors[i] = V(b, "floor_centre")!.Value;
                    turns[i] = Q(b, "rot_quat_xyzw") ?? Quaternion.identity;
                }
                // In this shape Scale is forced to null below.
                pal = hid; absolute = true;
            }
            else return null;
        }
        var crops = new Dictionary<string, CropLayout>();
        foreach (var kv in pal)
        {
            if (kv.Value is not Dictionary<string, object> s) continue;
            // Longest falls back to 0.12 when "fit_longest_m" is absent.
            var crop = new CropLayout { Scale = absolute ? null : Num(s, "scale"), Longest = Num(s, "fit_longest_m") ?? 0.12f };
            foreach (var so in List(s, "stacks") ?? new List<object>())
            {
                var stack = new List<(Vector3, Quaternion)>();
                // A non-list stack is still added, as an empty stack.
                foreach (var po in so as List<object> ?? new List<object>())
                    if (po is Dictionary<string, object> p)
                        stack.Add((V(p, "offset") ?? Vector3.zero, Q(p, "rot_quat_xyzw") ?? Quaternion.identity));
                crop.Stacks.Add(stack);
            }
            crops[kv.Key] = crop;
        }
        return crops;
    }

    private static string S(Dictionary<string, object> d, string k) => d != null && d.TryGetValue(k, out var v) ? v as string : null;
    /// <summary>
    /// Only double values count; any other type reads as null.
    /// </summary>
    private static float? Num(Dictionary<string, object> d, string k) => d != null && d.TryGetValue(k, out var v) && v is double dv ? (float)dv : null;
    private static float[] Floats(Dictionary<string, object> d, string k, int n)
        => d != null && d.TryGetValue(k, out var v) && v is List<object> l && l.Count >= n && l.Take(n).All(x => x is double) ? l.Take(n).Select(x => (float)(double)x).ToArray() : null;
    private static Vector3? V(Dictionary<string, object> d, string k) { var f = Floats(d, k, 3); return f == null ? null : new Vector3(f[0], f[1], f[2]); }
    /// <summary>
    /// Read in x, y, z, w order and normalized.
    /// </summary>
    private static Quaternion? Q(Dictionary<string, object> d, string k) { var f = Floats(d, k, 4); return f == null ? null : new Quaternion(f[0], f[1], f[2], f[3]).normalized; }
    /// <summary>
    /// Treats the three values as Euler angles in degrees.
    /// </summary>
    private static Quaternion? E(Dictionary<string, object> d, string k) { var f = V(d, k); return f == null ? null : Quaternion.Euler(f.Value); }
}
