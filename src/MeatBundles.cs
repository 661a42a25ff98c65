using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>
/// Cured meat hung in the Meat Rack as a bundle rather than a single piece. For each item with a model
/// in bundles.json, copies of the item are placed at the hook's point, and the model's cord goes with
/// them. The stack decides how many copies are shown.
/// </summary>
internal static class MeatBundles
{
    /// <summary>An item's bundle model: the copies' scale, the cord mesh, and each copy's offset and rotation
    /// in the hook's frame. Keyed by the item's prefab name.</summary>
    private sealed class Recipe
    {
        public float Scale;
        public Mesh? Cord;
        public List<(Vector3 offset, Quaternion rotation)> Copies = new();
    }
    private static Dictionary<string, Recipe>? recipes;
    /// <summary>Hook slot → (the hook's point, whether it faces back). From the model JSON.</summary>
    private static Dictionary<int, (Vector3 point, bool faces)>? hooks;
    private static Material? mat;
    private static string? loadedFrom; // the file + its mtime: an edited model is picked up on the next check

    /// <summary>Hangs the item's bundle at the given hook slot and returns true; false when there is no hook
    /// or no model for it.</summary>
    public static bool Place(int unit, ItemDrop.ItemData item, List<Matrix4x4> ats, Dictionary<Material, List<CombineInstance>> groups)
    {
        Load();
        // unit is a hook slot key read from the JSON.
        if (recipes == null || hooks == null || !hooks.TryGetValue(unit, out var h)) return false;
        string stem = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (!recipes.TryGetValue(stem, out Recipe? r) || r.Copies.Count == 0) return false;

        // Turned round for hooks that face back; as many copies shown as the stack fills.
        Quaternion orient = h.faces ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
        Matrix4x4 inst = Matrix4x4.TRS(h.point, orient, Vector3.one);
        int max = item.m_shared.m_maxStackSize;
        // For 4 copies, a max stack of 20 and a stack of 7: ceil(1.4) = 2 are shown. A full stack
        // shows all of them, and a non-stacking item always shows all.
        int shown = max > 1 ? Mathf.Clamp(Mathf.CeilToInt(r.Copies.Count * (float)item.m_stack / max), 1, r.Copies.Count) : r.Copies.Count;
        for (int i = 0; i < shown; i++)
            ats.Add(inst * Matrix4x4.TRS(r.Copies[i].offset, r.Copies[i].rotation, Vector3.one * r.Scale));

        if (r.Cord && mat)
        {
            if (!groups.TryGetValue(mat, out List<CombineInstance>? list)) groups[mat] = list = new List<CombineInstance>();
            // The cord model is placed in the hook's frame without the copies' scale.
            list.Add(new CombineInstance { mesh = r.Cord, transform = inst });
        }
        return true;
    }

    /// <summary>Reads <c>bundles.json</c> from the newest bundle folder under the assets folder (meatbundles_r3,
    /// else meatbundles_r2), again only when the file has changed. Without the file nothing is hung.</summary>
    private static void Load()
    {
        string assetsDir = string.IsNullOrWhiteSpace(Settings.ModelFolder.Value) ? Path.Combine(Plugin.Dir, "assets") : Settings.ModelFolder.Value.Trim();
        // r3 is preferred. Without either folder this falls back to r2, where the file is then
        // missing and nothing is hung.
        string folder = new[] { "meatbundles_r3", "meatbundles_r2" }.Select(r => Path.Combine(assetsDir, r)).FirstOrDefault(Directory.Exists)
                         ?? Path.Combine(assetsDir, "meatbundles_r2");
        string path = Path.Combine(folder, "bundles.json");
        if (loadedFrom == path + File.GetLastWriteTimeUtc(path).Ticks) return;
        // The key is recorded before parsing, so a broken file is read again only after it
        // changes.
        loadedFrom = path + File.GetLastWriteTimeUtc(path).Ticks;
        // Cleared first, so a removed or unreadable file hangs nothing.
        recipes = null; hooks = null;
        if (!File.Exists(path)) return;
        try
        {
            if (Json.Parse(File.ReadAllText(path)) is not Dictionary<string, object?> root) return;
            // The material is made once and reused across reloads. Only its texture is replaced.
            if (!mat) mat = Atlas.Material(PrefabManager.Instance.GetPrefab("piece_chest_wood"), "storehouse_meatbundles", "Meat Rack bundles");
            string atlasPath = Path.Combine(folder, "meatbundles_atlas.png");
            if (mat && File.Exists(atlasPath))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "storehouse_meatbundles_atlas" };
                ImageConversion.LoadImage(tex, File.ReadAllBytes(atlasPath));
                tex.filterMode = FilterMode.Point;
                mat.SetTexture("_MainTex", tex);
            }

            recipes = new Dictionary<string, Recipe>();
            foreach (KeyValuePair<string, object?> kv in root)
            {
                // Underscore keys, including the hooks table, and doc are not items.
                if (kv.Key.StartsWith("_") || kv.Key == "doc") continue;
                // An entry without a numeric scale is skipped.
                if (kv.Value is Dictionary<string, object?> m && m.TryGetValue("scale", out object? s) && s is double scale)
                {
                    Recipe rec = new Recipe { Scale = (float)scale };
                    if (m.TryGetValue("copies", out object? c) && c is List<object?> cs)
                        foreach (Dictionary<string, object?> copy in cs.OfType<Dictionary<string, object?>>())
                            rec.Copies.Add((Vec(copy, "offset"), Quat(copy, "rot_quat_xyzw")));
                    if (m.TryGetValue("cord_obj", out object? p) && p is string cordFile)
                        rec.Cord = ObjMesh.Load(Path.Combine(folder, cordFile));
                    recipes[kv.Key] = rec;
                }
            }

            hooks = new Dictionary<int, (Vector3, bool)>();
            if (root.TryGetValue("_hooks_meatrack_r4", out object? hk) && hk is Dictionary<string, object?> all)
                foreach (KeyValuePair<string, object?> kv in all)
                    if (int.TryParse(kv.Key, out int slot) && kv.Value is Dictionary<string, object?> d)
                        hooks[slot] = (Vec(d, "hook_point"), d.TryGetValue("faces", out object? f) && f as string == "back");

            Plugin.Log.LogInfo($"Meat Rack bundles: {recipes.Count} item recipes, {hooks.Count} hooks, from {folder}.");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning($"Meat Rack bundles: could not read {path} ({ex.Message})."); recipes = null; }
    }

    /// <summary>
    /// A missing or short array gives zero.
    /// </summary>
    private static Vector3 Vec(Dictionary<string, object?> d, string k)
        => d.TryGetValue(k, out object? v) && v is List<object?> l && l.Count >= 3
            ? new Vector3(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]), Convert.ToSingle(l[2])) : Vector3.zero;

    /// <summary>
    /// Normalized, so JSON values that are not unit length still rotate correctly. A missing value
    /// gives identity.
    /// </summary>
    private static Quaternion Quat(Dictionary<string, object?> d, string k)
        => d.TryGetValue(k, out object? v) && v is List<object?> l && l.Count >= 4
            ? new Quaternion(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]), Convert.ToSingle(l[2]), Convert.ToSingle(l[3])).normalized
            : Quaternion.identity;
}
