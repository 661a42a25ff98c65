using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse;

/// <summary>
/// A processed plank item, cloned from the log. One log at the workbench makes two. The bulk recipe
/// turns five logs into ten. It has its own flat mesh, the crib atlas's wood texture, slimmed colliders
/// and an icon rendered from a small stack of planks. It weighs less than the log it came from.
/// </summary>
internal static class Board
{
    public const string Prefab = "StorehouseBoard";
    private const int Wood = 1;     // logs one at a time: a plank is the log, cut
    private const int Boards = 2;   // and it pays for itself: two come out of one log
    private const string Bulk = "Recipe_StorehouseBoard_x10";
    private const int BulkWood = 5;
    private const int BulkBoards = 10;

    private static Material? mat;
    private static Texture2D? atlas;
    public const float PlankLength = 0.9f; // the plank's X extent
    public const float PlankWidth = 0.22f;

    public static void Add()
    {
        // GetPrefab gives null when the plank is not yet registered, so this branch runs only on a
        // repeat call.
        UnityEngine.GameObject? have = PrefabManager.Instance.GetPrefab(Prefab);

        // Already registered: bring the recipes and the look back in line.
        if (have) { Retune(); Dress(have); return; }

        ItemConfig config = new ItemConfig
        {
            Name = "$item_storehouse_board", Description = "$item_storehouse_board_desc",
            CraftingStation = "piece_workbench", Amount = Boards,
        };
        config.AddRequirement(new RequirementConfig("Wood", Wood, 0, true));
        // The plank is cloned from the log, so it keeps the log's drop components and shared item
        // data until they are overwritten below.
        CustomItem board = new CustomItem(Prefab, "Wood", config); // a clone of the log

        // If the clone fails, nothing is registered, and that includes the bulk recipe.
        if (board.ItemPrefab == null) {
            Plugin.Log.LogError("Board: could not clone Wood; not added."); return; }
        board.ItemDrop.m_itemData.m_shared.m_weight = 1.5f; // a plank, not a log
        ItemManager.Instance.AddItem(board);

        // Bulk: five logs to the bench, ten planks back.
        RecipeConfig bulkConfig = new RecipeConfig
        {
            Name = Bulk, Item = Prefab, Amount = BulkBoards, CraftingStation = "piece_workbench",
        };
        // This has the same requirement shape as the single recipe: logs only, none added per
        // station level, and the logs are recoverable.
        bulkConfig.AddRequirement(new RequirementConfig("Wood", BulkWood, 0, true));
        ItemManager.Instance.AddRecipe(new CustomRecipe(bulkConfig));

        Dress(board.ItemPrefab);
        Plugin.Log.LogInfo($"Board: item added ({Wood} wood at the workbench makes {Boards}, or {BulkWood} make {BulkBoards}).");
    }

    /// <summary>The prefab's look — mesh, wood texture, slimmed colliders, its own icon.</summary>
    private static void Dress(GameObject prefab)
    {
        Mesh mesh = Plank();
        Texture2D? tex = LoadAtlas();

        foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // One material is built and kept, so further renderers and repeat calls share it and
            // do not pile up copies.
            if (tex && r.sharedMaterial && !mat)
            {
                mat = new Material(r.sharedMaterial) { name = "storehouse_board" };
                mat.SetTexture("_MainTex", tex);
                // Bump, normal and metal maps are cleared because they belong to the log's
                // texture, not the atlas.
                string[] props = mat.GetTexturePropertyNames();
                for (int i = 0; i < props.Length; i++)
                    if (props[i] != "_MainTex" && mat.GetTexture(props[i])
                        && (props[i].Contains("Bump") || props[i].Contains("Normal") || props[i].Contains("Metal")))
                        mat.SetTexture(props[i], null);
                // With the normal map gone, the keyword is switched off as well.
                mat.DisableKeyword("_NORMALMAP");
            }
            if (mat) { r.sharedMaterials = new[] { mat }; }
            if (r.GetComponent<MeshFilter>() is { } mf) mf.sharedMesh = mesh;
        }
        // The box takes the mesh bounds of 0.9 x 0.06 x 0.22. Capsule direction 0 lays it along X,
        // the plank's length.
        foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
        {
            // fit the log's colliders to the plank
            if (c is BoxCollider box) { box.center = Vector3.zero; box.size = mesh.bounds.size; }
            else if (c is CapsuleCollider cap) { cap.center = Vector3.zero; cap.radius = 0.06f; cap.height = PlankLength; cap.direction = 0; }
            else if (c is MeshCollider) ((MeshCollider)c).sharedMesh = mesh;
        }

        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

        // The icon: three planks stacked crosswise, rendered off-screen and thrown away.
        GameObject stack = new GameObject("storehouse_board_icon");
        for (int i = 0; i < 3; i++)
        {
            GameObject plank = new GameObject("board", typeof(MeshFilter), typeof(MeshRenderer));
            plank.transform.SetParent(stack.transform, false);
            // Each plank is 0.06 thick and the step is 0.062, leaving a 2 mm gap between layers.
            // The X and Z offsets and the -6/0/6 degree turn stagger the three planks.
            plank.transform.localPosition = new Vector3((i - 1) * 0.04f, i * 0.062f, (i % 2) * 0.05f - 0.025f);
            plank.transform.localRotation = Quaternion.Euler(0f, (i - 1) * 6f, 0f);
            plank.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Without an atlas material, the icon uses the prefab's own material.
            plank.GetComponent<MeshRenderer>().sharedMaterial = mat ? mat : prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        }
        // With no graphics device there is nothing to render with, so the cloned icons stay.
        Sprite? icon = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? null : RenderManager.Instance.Render(
            new RenderManager.RenderRequest(stack) { Rotation = Quaternion.Euler(40f, -30f, 0f), Width = 64, Height = 64 });
        UnityEngine.Object.Destroy(stack);

        if (icon) shared.m_icons = new[] { icon };
    }

    /// <summary>The crib's atlas from the model folder; null keeps the log's texture.</summary>
    private static Texture2D? LoadAtlas()
    {
        // Only a loaded atlas is cached. A missing file is checked again on every call.
        if (atlas) return atlas;
        string dir = string.IsNullOrWhiteSpace(Settings.ModelFolder.Value) ? Path.Combine(Plugin.Dir, "assets") : Settings.ModelFolder.Value.Trim();
        string path = Path.Combine(dir, "crib", "crib_atlas.png");
        if (!File.Exists(path)) { Plugin.Log.LogWarning($"Board: {path} not found; the plank keeps the log's texture."); return null; }
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the file's
        // dimensions.
        atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "storehouse_board_atlas" };
        ImageConversion.LoadImage(atlas, File.ReadAllBytes(path));
        // Point filtering keeps the atlas texels sharp.
        atlas.filterMode = FilterMode.Point; atlas.wrapMode = TextureWrapMode.Repeat;
        return atlas;
    }

    /// <summary>Sets the two board recipes' amounts again when the item is already registered,
    /// adding the bulk recipe if it is missing.</summary>
    private static void Retune()
    {
        List<Recipe>? rs = ObjectDB.instance ? ObjectDB.instance.m_recipes : null;
        // The single recipe is any recipe making the plank that is not the bulk one.
        Recipe? one = rs?.FirstOrDefault(r => r && r.m_item && r.m_item.name == Prefab && r.name != Bulk);
        // If there is no ObjectDB or no plank recipe yet, there is nothing to retune.
        if (!one) return;
        one.m_amount = Boards;                                             // the plank is the log, cut: two out of one
        foreach (Piece.Requirement req in one.m_resources) if (req.m_resItem && req.m_resItem.name == "Wood") req.m_amount = Wood;

        Recipe? many = rs!.FirstOrDefault(r => r && r.name == Bulk);
        // The copy carries over the single recipe's station and requirements. Naming it Bulk lets
        // the next call find it instead of adding another.
        if (!many) { many = UnityEngine.Object.Instantiate(one); many.name = Bulk; rs.Add(many); }
        many.m_amount = BulkBoards;
        foreach (Piece.Requirement req in many.m_resources) if (req.m_resItem && req.m_resItem.name == "Wood") req.m_amount = BulkWood;
        Plugin.Log.LogInfo($"Board: recipes now {Wood} wood -> {Boards} boards and {BulkWood} wood -> {BulkBoards}.");
    }

    // ------------------------------------------------------------------ mesh

    /// <summary>The plank's mesh, built once and shared: hard-edged per face, 24 vertices.</summary>
    internal static Mesh PlankMesh { get => plank ? plank : plank = Plank(); }
    internal static Material? Material => mat;
    private static Mesh? plank;

    private static Mesh Plank()
    {
        // This scales a unit cube to ±0.45 by ±0.03 by ±0.11, which makes a plank 0.9 long, 0.06
        // thick and 0.22 wide.
        Vector3 P(float x, float y, float z) => new Vector3(x * PlankLength / 2f, y * 0.03f, z * 0.11f);
        List<Vector3> v = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> tri = new List<int>();
        void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 u0, Vector2 u1)
        {
            // Every face gets its own four vertices so the edges stay hard: 6 faces times 4 gives
            // 24 vertices.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            // The UV corners follow the vertex order a, b, c, d.
            uv.Add(new Vector2(u0.x, u0.y)); uv.Add(new Vector2(u1.x, u0.y)); uv.Add(new Vector2(u1.x, u1.y)); uv.Add(new Vector2(u0.x, u1.y));
            // This winding decides which side of the face is visible.
            tri.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        // UVs: the atlas's wood face for the broad sides and edges, the end grain for the caps.
        float du = 0.3375f;
        // The broad faces take a 0.0825-high band and the edges a 0.0225 band. The ratio of about
        // 3.7 matches the width-to-thickness ratio of 0.22/0.06, so the grain keeps its scale.
        Vector2 bottomU0 = new Vector2(0.1f, 0.78f), bottomU1 = new Vector2(0.1f + du, 0.86249995f);
        Vector2 topU1 = new Vector2(0.1f + du, 0.80249995f);
        // The cap's U end reuses PlankWidth, so changing the width also moves the end-grain UVs.
        Vector2 capU0 = new Vector2(0.03f, 0.28f), capU1 = new Vector2(PlankWidth, 0.47f);
        Face(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), bottomU0, bottomU1);
        Face(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), bottomU0, bottomU1);
        Face(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), bottomU0, topU1);
        Face(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), bottomU0, topU1);
        Face(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), capU0, capU1);
        Face(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), capU0, capU1);
        Mesh m = new Mesh { name = "storehouse_board" };
        m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
        m.RecalculateNormals();
        // Tangents are taken from the normals, so they must come after them.
        m.RecalculateTangents();
        m.RecalculateBounds();
        return m;
    }
}
