// Stand-in for the game's own content (Valheim's item, piece and station prefabs, recipes and words): built from
// vanilla.json as blank-box templates kept in a hidden root (not the game's assets).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Vanilla
{
    private static GameObject root;
    private static Texture2D iconTexture;

    // Every template by prefab name, in the data's order; the items, the world pieces (stations, pickables...) and the recipes.
    public static readonly Dictionary<string, GameObject> Prefabs = new(StringComparer.Ordinal);
    public static readonly List<GameObject> Items = new();
    public static readonly List<GameObject> Pieces = new();
    public static readonly List<Recipe> Recipes = new();
    // The game's English words, keys without the '$'.
    public static readonly Dictionary<string, string> Words = new(StringComparer.Ordinal);
    public static PieceTable Hammer;
    public const string HammerTable = "_HammerPieceTable";

    public static bool Loaded => root;

    public static GameObject Get(string name) => name != null && Prefabs.TryGetValue(name, out var go) && go ? go : null;

    // Builds the templates once (again after Engine.Reset destroyed them) and fills Jotunn's vanilla registry.
    public static void Load()
    {
        if (root) return;
        Prefabs.Clear(); Items.Clear(); Pieces.Clear(); Recipes.Clear(); Words.Clear();
        root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        Engine.MarkAsset(root);
        iconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "vanilla_icons" };

        using var doc = JsonDocument.Parse(Read());
        var data = doc.RootElement;
        foreach (var e in data.GetProperty("items").EnumerateArray()) Item(e);
        foreach (var e in data.GetProperty("pieces").EnumerateArray()) Piece(e);
        foreach (var e in data.GetProperty("pieces").EnumerateArray()) Links(e);
        HammerPieces(data.GetProperty("hammer"));
        foreach (var e in data.GetProperty("recipes").EnumerateArray()) Recipes.Add(MakeRecipe(e));
        foreach (var w in data.GetProperty("words").EnumerateObject()) Words[w.Name] = w.Value.GetString();

        foreach (var kv in Prefabs) PrefabManager.Vanilla[kv.Key] = kv.Value;
        PieceManager.Tables[HammerTable] = Hammer;
        AddWords();
    }

    // ObjectDB and ZNetScene as the game's main scene holds them: filled before they wake.
    public static ObjectDB CreateObjectDB()
    {
        Load();
        var go = new GameObject("_GameMain");
        go.SetActive(false);
        var db = go.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(Items);
        db.m_recipes = new List<Recipe>(Recipes);
        go.SetActive(true);
        return db;
    }

    public static ZNetScene CreateZNetScene()
    {
        Load();
        var go = new GameObject("_NetScene");
        go.SetActive(false);
        var scene = go.AddComponent<ZNetScene>();
        scene.m_prefabs = new List<GameObject>(Pieces.Concat(Items));
        go.SetActive(true);
        return scene;
    }

    // The game's words into the running Localization (its private AddWord), as its language files do.
    public static void AddWords()
    {
        var loc = Localization.instance;
        var add = typeof(Localization).GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null, new[] { typeof(string), typeof(string) }, null);
        if (loc == null || add == null) return;
        foreach (var w in Words) add.Invoke(loc, new object[] { w.Key, w.Value });
    }

    private static string Read()
    {
        using var s = typeof(Vanilla).Assembly.GetManifestResourceStream("vanilla.json");
        if (s != null) return new StreamReader(s).ReadToEnd();
        return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vanilla.json"));
    }

    // ---- items ----

    private static void Item(JsonElement e)
    {
        string prefab = Str(e, "prefab");
        var go = Template(prefab, "item");
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = Str(e, "token"),
            m_description = Str(e, "token") + "_description",
            m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(Str(e, "type")),
            m_maxStackSize = Int(e, "stack", 1),
            m_maxQuality = Int(e, "quality", 1),
            m_weight = Num(e, "weight", 1f),
            m_icons = new[] { Icon(prefab) },
            m_ammoType = Str(e, "ammo") ?? "",
            m_setName = Str(e, "set") ?? "",
            m_armor = Num(e, "armor", 0f),
            m_armorPerLevel = e.TryGetProperty("armor", out _) ? 2f : 0f,
            m_blockPower = Num(e, "block", 0f),
            m_blockPowerPerLevel = e.TryGetProperty("block", out _) ? 5f : 0f,
        };
        if (Str(e, "skill") is { } skill) shared.m_skillType = Enum.Parse<Skills.SkillType>(skill);
        if (e.TryGetProperty("food", out var food))
        {
            shared.m_food = food[0].GetSingle();
            shared.m_foodStamina = food[1].GetSingle();
            shared.m_foodEitr = food[2].GetSingle();
        }
        if (e.TryGetProperty("dmg", out var dmg)) shared.m_damages = Damage(shared.m_damages, dmg[0].GetString(), dmg[1].GetSingle());
        if (e.TryGetProperty("consume", out var consume) && consume.GetBoolean())
        {
            shared.m_attack ??= new Attack();
            shared.m_attack.m_consumeItem = true;
        }
        Words[shared.m_name.TrimStart('$')] = Str(e, "name");
        Words[shared.m_description.TrimStart('$')] = Str(e, "desc") ?? Str(e, "name") + ".";

        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_quality = 1 };

        bool noMesh = e.TryGetProperty("nomesh", out var nm) && nm.GetBoolean();
        bool attach = e.TryGetProperty("attach", out var at) && at.GetBoolean();
        if (!noMesh)
        {
            var size = Vec(e.GetProperty("box"));
            var model = Child(go.transform, attach ? "attach" : "model");
            Visual(model, prefab, size, Vector3.zero, Shader.Find("Standard"));
            // Leafy tops as a part of their own, named as the game's are ("blast..."), above the root.
            if (e.TryGetProperty("greens", out var gr) && gr.GetBoolean())
                Visual(model, prefab + "_greens", size * 0.8f, new Vector3(0f, size.y * 0.9f, 0f), Shader.Find("Custom/Vegetation"), "blast");
            var near = model.Find("mesh").GetComponent<MeshRenderer>();
            // A LODGroup whose last level is lighter: a card across the box's middle, two triangles.
            if (e.TryGetProperty("far", out var fa) && fa.GetBoolean())
            {
                var card = new Mesh { name = prefab + "_far" };
                card.SetVertices(new List<Vector3> { new(-size.x / 2f, -size.y / 2f, 0f), new(-size.x / 2f, size.y / 2f, 0f), new(size.x / 2f, size.y / 2f, 0f), new(size.x / 2f, -size.y / 2f, 0f) });
                card.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
                card.RecalculateBounds();
                var lod1 = Child(model, "lod1");
                lod1.gameObject.AddComponent<MeshFilter>().sharedMesh = card;
                var low = lod1.gameObject.AddComponent<MeshRenderer>();
                low.sharedMaterials = near.sharedMaterials;
                model.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { near }), new LOD(0.01f, new Renderer[] { low }) });
            }
            // A mesh the game keeps on the GPU only, with a material that enables instancing.
            if (e.TryGetProperty("instanced", out var ins) && ins.GetBoolean())
            {
                near.GetComponent<MeshFilter>().sharedMesh.isReadable = false;
                near.sharedMaterial.enableInstancing = true;
            }
            // Worn on the body (capes): an "attach_skin" child as well, a skinned mesh down the back that the wearer's
            // bones take over.
            if (e.TryGetProperty("skin", out var sk) && sk.GetBoolean())
            {
                var worn = Child(go.transform, "attach_skin").gameObject.AddComponent<SkinnedMeshRenderer>();
                worn.sharedMesh = Box(prefab + "_worn", new Vector3(0.5f, 0.9f, 0.04f), new Vector3(0f, 1.15f, -0.18f));
                worn.sharedMaterials = near.sharedMaterials;
            }
        }
        if (Str(e, "armorTex") is { } slot)
        {
            // Chest and legs are drawn on the body: their armour material carries the garment texture.
            var mat = new Material(Shader.Find("Custom/Player")) { name = prefab + "_armor" };
            mat.SetTexture(slot == "Chest" ? "_ChestTex" : "_LegsTex", Garment(prefab, slot == "Chest"));
            shared.m_armorMaterial = mat;
        }
        // The tool's build table (the game's SharedData.m_buildPieces): a prefab of its own, registered with Jotunn by name.
        if (Str(e, "pieceTable") is { } table) Hammer = Template(table, null).AddComponent<PieceTable>();
        Items.Add(go);
    }

    // Damage of one kind ("slash", "pierce", ...) into the game's DamageTypes (a struct: boxed, set, unboxed).
    private static HitData.DamageTypes Damage(HitData.DamageTypes d, string kind, float value)
    {
        object boxed = d;
        typeof(HitData.DamageTypes).GetField("m_" + kind)?.SetValue(boxed, value);
        return (HitData.DamageTypes)boxed;
    }

    private static Sprite Icon(string prefab)
    {
        // Each item and piece icon is a sprite covering this one blank shared texture, named after
        // its prefab, unlike the game, where every icon shows its own picture.
        var s = Sprite.Create(iconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        s.name = prefab;
        return s;
    }

    // A garment texture over the body's projected UVs: opaque on the upper half for chests, the lower half for legs.
    private static Texture2D Garment(string prefab, bool chest)
    {
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = prefab + (chest ? "_chest" : "_legs") };
        var px = new Color32[16 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                px[y * 16 + x] = (chest ? y >= 8 : y < 8) ? new Color32(120, 90, 60, 255) : new Color32(0, 0, 0, 0);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // ---- pieces ----

    private static void Piece(JsonElement e)
    {
        string prefab = Str(e, "prefab");
        var go = Template(prefab, "piece");
        // A pickable template gets only its ZNetView and Pickable: no mesh, collider or Piece,
        // unlike the game's pickables, which carry a model; its dropped item is set later in
        // Links.
        if (Str(e, "pick") is not null) { go.AddComponent<ZNetView>(); go.AddComponent<Pickable>(); Pieces.Add(go); return; }
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<global::Piece>();
        piece.m_name = Str(e, "token");
        piece.m_description = piece.m_name + "_description";
        piece.m_icon = Icon(prefab);
        Words[piece.m_name.TrimStart('$')] = Str(e, "name");
        Words[piece.m_description.TrimStart('$')] = Str(e, "desc") ?? Str(e, "name") + ".";
        if (e.TryGetProperty("plant", out _)) { go.AddComponent<Plant>(); Pieces.Add(go); return; }

        var size = Vec(e.GetProperty("box"));
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_materialType = Enum.Parse<WearNTear.MaterialType>(Str(e, "material") ?? "Wood");
        wnt.m_health = Num(e, "health", 400f);
        var look = Child(go.transform, "New");
        Visual(look, prefab, size, new Vector3(0f, size.y / 2f, 0f), Shader.Find("Custom/Piece"));
        // New, worn and broken all point at the same single box here, so damage never changes a
        // piece's look, unlike the game's pieces, which switch between separate models for each
        // state.
        wnt.m_new = look.gameObject;
        wnt.m_worn = look.gameObject;
        wnt.m_broken = look.gameObject;
        // The collider is a single box matching the visual box and resting on the ground, in place
        // of the game's shaped colliders.
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;

        if (e.TryGetProperty("ground", out var g) && g.GetBoolean()) piece.m_groundPiece = true;
        piece.m_category = Str(e, "craft") != null ? global::Piece.PieceCategory.Crafting
            : e.TryGetProperty("container", out _) || e.TryGetProperty("itemstand", out _) || e.TryGetProperty("rig", out _) ? global::Piece.PieceCategory.Furniture
            : Str(e, "station") == "piece_stonecutter" ? global::Piece.PieceCategory.BuildingStonecutter
            : Str(e, "station") == null ? global::Piece.PieceCategory.Misc : global::Piece.PieceCategory.BuildingWorkbench;
        if (Str(e, "craft") is { } craft) go.AddComponent<CraftingStation>().m_name = craft;
        if (e.TryGetProperty("container", out var c) && c.ValueKind == JsonValueKind.Array)
        {
            var cont = go.AddComponent<Container>();
            cont.m_name = piece.m_name;
            cont.m_width = c[0].GetInt32();
            cont.m_height = c[1].GetInt32();
        }
        if (e.TryGetProperty("itemstand", out var stand))
        {
            var attach = Child(go.transform, "attach");
            attach.localPosition = new Vector3(0f, size.y / 2f, 0f) + Vec(stand);
            go.AddComponent<ItemStand>().m_attachOther = attach;
        }
        if (e.TryGetProperty("rig", out var rig) && rig.GetBoolean()) Rig(go.transform);
        if (e.TryGetProperty("smelter", out _)) go.AddComponent<Smelter>();
        if (e.TryGetProperty("cooking", out _)) go.AddComponent<CookingStation>();
        if (e.TryGetProperty("fermenter", out _)) go.AddComponent<Fermenter>();
        if (e.TryGetProperty("vagon", out _)) go.AddComponent<Vagon>();
        Pieces.Add(go);
    }

    // The references between templates, once every template exists.
    private static void Links(JsonElement e)
    {
        var go = Get(Str(e, "prefab"));
        if (Str(e, "pick") is { } pick) { go.GetComponent<Pickable>().m_itemPrefab = Get(pick); return; }
        if (e.TryGetProperty("plant", out var grown))
        {
            go.GetComponent<Plant>().m_grownPrefabs = grown.EnumerateArray().Select(p => Get(p.GetString())).ToArray();
            return;
        }
        var piece = go.GetComponent<global::Piece>();
        if (Str(e, "station") is { } station) piece.m_craftingStation = Get(station).GetComponent<CraftingStation>();
        piece.m_resources = Requirements(Str(e, "req"));
        if (e.TryGetProperty("smelter", out var sm))
        {
            var smelter = go.GetComponent<Smelter>();
            if (Str(sm, "fuel") is { } fuel) smelter.m_fuelItem = Drop(fuel);
            smelter.m_conversion = sm.GetProperty("conv").EnumerateArray()
                .Select(p => new Smelter.ItemConversion { m_from = Drop(p[0].GetString()), m_to = Drop(p[1].GetString()) }).ToList();
        }
        if (e.TryGetProperty("cooking", out var ck))
            go.GetComponent<CookingStation>().m_conversion = ck.EnumerateArray()
                .Select(p => new CookingStation.ItemConversion { m_from = Drop(p[0].GetString()), m_to = Drop(p[1].GetString()), m_cookTime = 25f }).ToList();
        if (e.TryGetProperty("fermenter", out var fm))
            go.GetComponent<Fermenter>().m_conversion = fm.EnumerateArray()
                .Select(p => new Fermenter.ItemConversion { m_from = Drop(p[0].GetString()), m_to = Drop(p[1].GetString()), m_producedItems = 6 }).ToList();
    }

    private static void HammerPieces(JsonElement list)
    {
        foreach (var p in list.EnumerateArray())
            if (Get(p.GetString()) is { } go) Hammer.m_pieces.Add(go);
    }

    private static Recipe MakeRecipe(JsonElement e)
    {
        var item = Drop(e[0].GetString());
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_amount = e[3].GetInt32();
        recipe.m_enabled = true;
        recipe.m_craftingStation = e[1].ValueKind == JsonValueKind.String ? Get(e[1].GetString()).GetComponent<CraftingStation>() : null;
        recipe.m_minStationLevel = e[2].GetInt32();
        recipe.m_resources = Requirements(e[4].GetString());
        return recipe;
    }

    private static global::Piece.Requirement[] Requirements(string text) =>
        (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(':'))
            .Select(r => new global::Piece.Requirement { m_resItem = Drop(r[0]), m_amount = int.Parse(r[1], CultureInfo.InvariantCulture), m_recover = true })
            .ToArray();

    private static ItemDrop Drop(string prefab) =>
        Get(prefab)?.GetComponent<ItemDrop>() ?? throw new InvalidDataException($"vanilla.json: no item '{prefab}'");

    // ---- the armour stand's rig, as MannequinBaker looks for it ----

    // "Player Pose"/"Visual" holding the Animator, a skinned "body" and the skeleton (feet face +z).
    private static void Rig(Transform stand)
    {
        var pose = Child(stand, "Player Pose");
        pose.localPosition = new Vector3(0f, 0.2f, 0f);
        var visual = Child(pose, "Visual");
        visual.gameObject.AddComponent<Animator>();
        var armature = Child(visual, "Armature");
        var bones = new List<Transform>();
        Transform B(Transform parent, string name, float x, float y, float z)
        {
            var t = Child(parent, name);
            t.localPosition = new Vector3(x, y, z);
            bones.Add(t);
            return t;
        }
        var hips = B(armature, "Hips", 0f, 1.0f, 0f);
        var spine = B(hips, "Spine", 0f, 0.1f, 0f);
        var spine1 = B(spine, "Spine1", 0f, 0.15f, 0f);
        var spine2 = B(spine1, "Spine2", 0f, 0.15f, 0f);
        var neck = B(spine2, "Neck", 0f, 0.2f, 0f);
        var head = B(neck, "Head", 0f, 0.1f, 0f);
        B(head, "Helmet_attach", 0f, 0.12f, 0f);
        foreach (var (side, sx) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var shoulder = B(spine2, side + "Shoulder", sx * 0.08f, 0.15f, 0f);
            var arm = B(shoulder, side + "Arm", sx * 0.12f, 0f, 0f);
            var fore = B(arm, side + "ForeArm", 0f, -0.28f, 0f);
            var hand = B(fore, side + "Hand", 0f, -0.26f, 0f);
            B(hand, side + "Hand_Attach", 0f, -0.08f, 0f);
            var up = B(hips, side + "UpLeg", sx * 0.1f, -0.05f, 0f);
            var leg = B(up, side + "Leg", 0f, -0.45f, 0f);
            var foot = B(leg, side + "Foot", 0f, -0.42f, 0f);
            B(foot, side + "ToeBase", 0f, -0.05f, 0.12f);
        }
        var body = Child(visual, "body");
        var skin = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Box("body", new Vector3(0.5f, 1.8f, 0.3f), new Vector3(0f, 0.9f, 0f));
        skin.sharedMaterials = new[] { new Material(Shader.Find("Custom/Player")) { name = "PlayerMaterial" } };
        skin.rootBone = hips;
        skin.bones = bones.ToArray();
    }

    // ---- building blocks ----

    private static GameObject Template(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        Prefabs[name] = go;
        return go;
    }

    private static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.gameObject.layer = parent.gameObject.layer;
        return t;
    }

    private static void Visual(Transform parent, string name, Vector3 size, Vector3 center, Shader shader, string child = "mesh")
    {
        var t = Child(parent, child);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(name, size, center);
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(shader) { name = name } };
    }

    // A closed box of 24 vertices; UVs are projected from the sides (u across, v up) so textures map by height.
    public static Mesh Box(string name, Vector3 size, Vector3 center)
    {
        var h = size / 2f;
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        void Face(Vector3 n, Vector3 u, Vector3 v)
        {
            int i = verts.Count;
            foreach (var (a, b) in new[] { (-1f, -1f), (-1f, 1f), (1f, 1f), (1f, -1f) })
            {
                var p = center + Vector3.Scale(n + u * a + v * b, h);
                verts.Add(p);
                normals.Add(n);
                uvs.Add(new Vector2(size.x > 0f ? (p.x - center.x + h.x) / size.x : 0f, size.y > 0f ? (p.y - center.y + h.y) / size.y : 0f));
            }
            tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        Face(Vector3.right, Vector3.forward, Vector3.up);
        Face(Vector3.left, Vector3.back, Vector3.up);
        Face(Vector3.up, Vector3.right, Vector3.forward);
        Face(Vector3.down, Vector3.left, Vector3.forward);
        Face(Vector3.forward, Vector3.left, Vector3.up);
        Face(Vector3.back, Vector3.right, Vector3.up);
        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int Int(JsonElement e, string key, int fallback) => e.TryGetProperty(key, out var v) ? v.GetInt32() : fallback;
    private static float Num(JsonElement e, string key, float fallback) => e.TryGetProperty(key, out var v) ? v.GetSingle() : fallback;
    private static Vector3 Vec(JsonElement a) => new(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle());
}
