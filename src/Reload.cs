using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Calsato.Storehouse;

/// <summary>
/// Live reload from BepInEx/scripts: a newer copy rebuilds the pieces and placed stores in place,
/// and a copy that is unloaded takes its models off them again.
/// </summary>
internal static class Reload
{
    /// <summary>
    /// The prefabs this copy built or rebuilt, by kind.
    /// </summary>
    private static readonly Dictionary<Kind, GameObject> built = new Dictionary<Kind, GameObject>();

    /// <summary>
    /// Remembers a piece this copy built, so Teardown takes its model off and a later copy finds it
    /// bare to rebuild.
    /// </summary>
    internal static void RegisterLate(GameObject prefab, Kind kind) => built[kind] = prefab;

    /// <summary>
    /// The prefab is registered already, by an earlier copy: placement, size, model and icon are
    /// set again on it, so the hammer and the placed pieces keep pointing at the same prefab.
    /// </summary>
    internal static void Rebuild(GameObject existing, Kind kind)
    {
        var piece = existing.GetComponent<Piece>();
        var cont = piece ? Plugin.Configure(existing, piece, kind) : null;
        if (!cont)
        {
            Plugin.Log.LogError($"{kind.Title}: the registered piece has no Piece or Container; not rebuilt.");
            return;
        }
        // Build, not Dress: the crib's Dress needs the model and material that its Build loads.
        kind.Build(existing, cont);
        piece.m_icon = Icons.Render(existing, kind) ?? piece.m_icon;
        RegisterLate(existing, kind);
        Plugin.Log.LogInfo($"{kind.Title}: piece rebuilt in place ({kind.Width}x{kind.Height}).");
    }

    /// <summary>
    /// The stores already placed in the world get this copy's model and contents; skinned chests
    /// get their skin again.
    /// </summary>
    internal static void AfterPieces()
    {
        int n = 0;
        foreach (var (go, kind) in Placed())
        {
            kind.Dress?.Invoke(go);
            n++;
        }
        Skins.Refresh();
        if (n > 0) Plugin.Log.LogInfo($"Live reload: {n} placed store(s) redressed.");
    }

    /// <summary>
    /// A live unload: this copy's models, components and caches leave the placed stores and the
    /// prefabs, so nothing of an unloaded assembly is left running or drawing.
    /// </summary>
    internal static void Teardown()
    {
        // The icons first, while their sprites and the models they were made from are there.
        Icons.Release();
        // Destroyed at once, so no part of this copy runs another frame on released models. The
        // model sits in the children named storehouse_ (with StoreContents); the collider stays.
        foreach (var go in Placed().Select(p => p.go).Concat(built.Values).Where(go => go))
        {
            foreach (var fill in go.GetComponents<CribFill>()) Object.DestroyImmediate(fill);
            foreach (var t in go.transform.Cast<Transform>().Where(t => t.name.StartsWith("storehouse_", StringComparison.Ordinal)
                         && t.name != "storehouse_collider").ToList())
                Object.DestroyImmediate(t.gameObject);
        }
        // A skinned chest gets its own look back; the next copy skins it again.
        foreach (var skin in Object.FindObjectsByType<SkinState>(FindObjectsSortMode.None)) Object.DestroyImmediate(skin);
        built.Clear();
        ItemVisual.Release();
        CribModel.Release();
        StoreModel.ReleaseAll();
        HideTint.ReleaseAll();
    }

    /// <summary>
    /// The placed stores: roots of the pieces whose container carries a kind's token.
    /// </summary>
    private static IEnumerable<(GameObject go, Kind kind)> Placed()
    {
        foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            var piece = c.GetComponentInParent<Piece>();
            var kind = Kinds.ByToken(c.m_name);
            if (piece && kind != null) yield return (piece.gameObject, kind);
        }
    }
}
