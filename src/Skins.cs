/*
 * Lets the player cycle a chosen look on a built chest with a hotkey, and remembers each choice in
 * a JSON file in the BepInEx config folder keyed by the chest's ZDOID. CheckHotkey picks the
 * hovered container, advances through Cycle, saves, and hands the style to SkinState. Apply
 * reapplies a remembered style when a container is passed to it, and Refresh reaches every
 * existing container after a settings change. SkinState lives on the chest root, builds the model,
 * hides the original renderers and re-enables them on restore or destroy. Apply finds nothing
 * until Load has filled the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Calsato.Storehouse;

internal static class Skins
{
    /// <summary>
    /// Index 0 (null) means no skin. Stepping from emergencyshelf_3 (index 10) gives (10 + 1) % 11
    /// = 0, which clears the skin.
    /// </summary>
    private static readonly string[] Cycle = { null, "crib", "meadrack", "larder", "meatrack", "rootbin", "orebin", "bunker", "emergencyshelf_1", "emergencyshelf_2", "emergencyshelf_3" };

    /// <summary>
    /// This maps "UserID:ID" keys to style keys. It only ever holds non-null styles found in Cycle.
    /// </summary>
    private static readonly Dictionary<string, string> chosen = new Dictionary<string, string>(StringComparer.Ordinal);

    private static string SavePath => Path.Combine(Paths.ConfigPath, "com.joostdrasavan.storehouse.skins.json");
    private static string Key(ZDOID id) => id.UserID + ":" + id.ID;

    public static void Load()
    {
        chosen.Clear();
        try
        {
            if (File.Exists(SavePath) && Json.Parse(File.ReadAllText(SavePath)) is Dictionary<string, object> map)
            {
                foreach (var entry in map)
                {
                    // IndexOf returns -1 for unknown styles and 0 for null, so "> 0" drops both.
                    if (entry.Value is string style && Array.IndexOf(Cycle, style) > 0)
                    {
                        chosen[entry.Key] = style;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Skins: could not read " + SavePath + " (" + e.Message + "); starting without skins.");
        }
        Plugin.Log.LogInfo($"Skins: {chosen.Count} skinned chest(s) remembered ({SavePath}).");
    }

    private static void Save()
    {
        var json = new StringBuilder("{");
        var n = 0;
        // Keys are written in ordinal order, so the file's layout is stable between saves.
        foreach (var entry in chosen.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            json.Append(n++ > 0 ? "," : "").Append("\n  \"").Append(entry.Key).Append("\": \"").Append(entry.Value).Append('"');
        }
        json.Append("\n}\n");
        try
        {
            // Writing to a temp file first means a failed write leaves the existing save
            // untouched.
            var tmp = SavePath + ".tmp";
            File.WriteAllText(tmp, json.ToString());
            File.Copy(tmp, SavePath, true);
            File.Delete(tmp);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Skins: could not save " + SavePath + " (" + e.Message + ").");
        }
    }

    /// <summary>
    /// The crib has its own title. Other keys come from the matching storehouse Kind, falling back
    /// to the key itself.
    /// </summary>
    public static string Title(string key) => key == "crib" ? Kinds.Crib.Title : Store(key)?.Title ?? key;
    private static Kind Store(string key) => Kinds.Stores.FirstOrDefault(k => k.Prefab == "piece_storehouse_" + key);
    public static StoreModel Model(string key)
    {
        var k = Store(key);
        return k == null ? null : StoreModel.Get(k.Slug, k.Piece, k.Title);
    }

    public static void CheckHotkey()
    {
        // SkinChests is null until the settings are bound.
        if (Settings.SkinChests == null || !Settings.SkinChests.Value || !Settings.SkinKey.Value.IsDown())
        {
            return;
        }
        var p = Player.m_localPlayer;
        // Keys typed into the console, chat, map pins or menus must not change skins.
        if (!p || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.InTextInput() || (Chat.instance && Chat.instance.HasFocus()))
        {
            return;
        }
        var hover = p.GetHoverObject();
        var c = hover ? hover.GetComponentInParent<Container>() : null;
        if (!c)
        {
            Notice.Show("Skin: look at a chest first");
            return;
        }
        var view = c.GetComponentInParent<ZNetView>();
        var zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }
        var root = view.gameObject;
        // A container whose name token matches a Storehouse kind is one of this mod's own pieces.
        if (Kinds.ByToken(c.m_name) != null)
        {
            Notice.Show("Skin: Storehouse pieces keep their own look");
            return;
        }
        // Carts and ships carry containers too, but only building pieces can be skinned.
        if (!root.GetComponent<Piece>() || root.GetComponentInParent<Vagon>() || root.GetComponentInParent<Ship>())
        {
            Notice.Show("Skin: only for chests that are building pieces");
            return;
        }
        var key = Key(zdo.m_uid);
        chosen.TryGetValue(key, out var current);
        // With no entry, current is null and IndexOf finds it at 0, so the first press picks
        // "crib" at index 1.
        var next = Cycle[(Array.IndexOf(Cycle, current) + 1) % Cycle.Length];
        if (next == null)
        {
            chosen.Remove(key);
        }
        else
        {
            chosen[key] = next;
        }
        Save();
        // This is false only when a started chest could not build its model. The choice stays
        // saved either way.
        var shown = SkinState.Set(root, next);
        Notice.Show("Skin: " + (next == null ? "none" : Title(next) + (shown ? "" : " (no model, see log)")));
        Plugin.Log.LogInfo($"Skins: {root.name} {key} -> {next ?? "none"}.");
    }

    public static void Apply(Container c)
    {
        // This returns early when nothing is remembered, so a scene full of containers costs
        // little.
        if (Settings.SkinChests == null || !Settings.SkinChests.Value || chosen.Count == 0 || Kinds.ByToken(c.m_name) != null)
        {
            return;
        }
        var view = c.GetComponentInParent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        if (zdo != null && chosen.TryGetValue(Key(zdo.m_uid), out var style))
        {
            SkinState.Set(view.gameObject, style);
        }
    }

    // Turning skins on or off in the settings reaches the chests that are already built.
    public static void Refresh()
    {
        // Turning the setting off strips every skin but keeps the saved choices, so turning it
        // back on restores them.
        if (!Settings.SkinChests.Value)
        {
            foreach (var s in UnityEngine.Object.FindObjectsByType<SkinState>(FindObjectsSortMode.None))
            {
                SkinState.Set(s.gameObject, null);
            }
            return;
        }
        foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            Apply(c);
        }
    }
}

/// <summary>
/// This component lives on a skinned chest's root. It owns the skin model and the list of vanilla
/// renderers it switched off.
/// </summary>
internal sealed class SkinState : MonoBehaviour
{
    private string key;
    /// <summary>
    /// Before Unity calls Start, Set only records the key, and the model is built in Start.
    /// </summary>
    private bool started;
    private GameObject vis;
    private readonly System.Collections.Generic.List<Renderer> hidden = new System.Collections.Generic.List<Renderer>();

    // A skin that cannot be drawn puts the piece back the way it was, and Set reports it.
    public static bool Set(GameObject root, string key)
    {
        var state = root.GetComponent<SkinState>();
        if (key == null)
        {
            if (state)
            {
                state.Restore();
                // Destroy is deferred, and the OnDestroy that follows finds hidden empty and vis
                // null, so it does nothing more.
                UnityEngine.Object.Destroy(state);
            }
            return true;
        }
        if (!state)
        {
            state = root.AddComponent<SkinState>();
        }
        state.key = key;
        // An unstarted component reports success, because the build happens later in Start.
        return !state.started || state.Apply();
    }

    private void Start()
    {
        started = true;
        Apply();
    }

    // The vanilla renderers come back on whether or not the model did, so a failed skin cannot leave a chest invisible.
    private bool Apply()
    {
        // Restoring first lets a second Apply swap models without hiding the previous skin's
        // renderers or leaving it behind.
        Restore();
        vis = key == "crib" ? CribModel.Skin(transform) : Skins.Model(key)?.BuildSkin(transform);
        if (!vis)
        {
            Plugin.Log.LogWarning("Skins: no model for '" + key + "'; " + name + " keeps its own look.");
            return false;
        }
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers that are enabled and outside the skin are hidden, so Restore
            // re-enables exactly what was switched off.
            if (r.enabled && !r.transform.IsChildOf(vis.transform))
            {
                r.enabled = false;
                hidden.Add(r);
            }
        }
        return true;
    }

    private void Restore()
    {
        foreach (var r in hidden)
        {
            if (r)
            {
                r.enabled = true;
            }
        }
        hidden.Clear();
        if (vis)
        {
            UnityEngine.Object.Destroy(vis);
        }
        vis = null;
    }

    /// <summary>
    /// This puts the chest's own look back if the component or its object goes away.
    /// </summary>
    private void OnDestroy() => Restore();
}
