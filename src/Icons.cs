using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse
{
    /// <summary>
    /// The hammer icons: each store rendered with its model and sample goods on it. The icon
    /// rebuilds when the meshes or loaded models it was made from change, and when item models
    /// that were missing at the first render become available.
    /// </summary>
    internal static class Icons
    {
        const int DefaultSize = 128;       // what to match if no vanilla icon is at hand
        const int MaxRender = 512;         // never render bigger than this
        const int Supersample = 4;         // then shrink 4x4 average

        // The size we ship and render at is the game's own hammer-menu size: each one is
        // measured off the wood chest's vanilla icon the first time an icon is made (the menu
        // draws every piece at the icon's own texture size), so a newer game that grows its
        // icons grows ours too.
        static int size;

        // Dev: every icon the mod renders ALSO written as a PNG, in BepInEx/cache/
        // Storehouse-icons/ — to see exactly what the game gets.
        public static ConfigEntry<bool> Dump;

        /// Each kind's icon, and what was rendered it from.
        sealed class State
        {
            public Kind Kind;
            public GameObject Prefab;
            public Sprite Sprite;
            public int Signature;     // the mesh set the sprite was rendered from (0 = none yet)
            public bool Missing;      // some item model wasn't loadable yet: render again when ObjectDB fills
            public ObjectDB Db;       // which ObjectDB that was
        }

        static readonly Dictionary<Kind, State> states = new Dictionary<Kind, State>();

        /// <summary>
        /// In Unity the right-hand rotation applies first: the 30° turn about Y, then the 20° tilt
        /// about X.
        /// </summary>
        static readonly Quaternion View = Quaternion.Euler(20f, 0f, 0f) * Quaternion.Euler(0f, 30f, 0f);

        // When the mod is reloaded, the icons it rendered are handed to the next instance through
        // the AppDomain, keyed by the piece prefab's name.
        const string Handover = "Calsato.Storehouse.icons";

        static Dictionary<string, object[]> handed;    // what the dying mod left, by piece name

        public static void Bind(ConfigFile config)
        {
            Dump = Settings.Safe(config, "9 - Debug", "Dump icons", false,
                "Dev: save every hammer icon the mod renders as a PNG in BepInEx/cache/Storehouse-icons/ " +
                "(again whenever one is re-rendered). Turning it on saves the current ones right away.");

            Dump.SettingChanged += (_, _) =>
            {
                // Nothing is saved while the plugin is not live, or when the setting is turned
                // off.
                if (!Plugin.Live || !Dump.Value) return;
                foreach (var s in states.Values) Save(s);     // the icons already on the wall, too
            };
        }

        /// The plugin is going away with its icons still on the wall: keep them (and what a
        /// later mod would find as its own) for the new assemblies.
        internal static void Release()
        {
            var lot = new Dictionary<string, object[]>();

            foreach (var s in states.Values)
                if (s.Sprite && s.Prefab) lot[s.Prefab.name] = new object[] { s.Sprite, Content(s), s.Missing };

            AppDomain.CurrentDomain.SetData(Handover, lot);

            // The sprites now belong to the handover; clearing the states keeps this instance from
            // saving or re-rendering them.
            states.Clear();
        }

        /// A fresh instance is here while the one before it is still coming apart — for the
        /// same piece, built from the same content: its icon is there already. Anything else
        /// is dropped and rendered anew.
        static Sprite Inherit(State s)
        {
            if (handed == null) handed = AppDomain.CurrentDomain.GetData(Handover) as Dictionary<string, object[]>
                ?? new Dictionary<string, object[]>();

            // The handover is read once into the static 'handed' and then cleared, so later calls
            // work from that copy and a third instance finds nothing stale.
            AppDomain.CurrentDomain.SetData(Handover, null);    // taken (or gone stale)

            if (!handed.TryGetValue(s.Prefab.name, out var entry)) return null;

            var sprite = entry[0] as Sprite;
            // The 'as' cast gives null for a wrong type, and Unity's bool operator is false for an
            // object that was already destroyed; both cases are rejected.
            if (sprite == null || !sprite) return null;

            // The entry is removed before the content check, so DropLeftovers can never destroy a
            // sprite that was taken here or already dropped below.
            handed.Remove(s.Prefab.name);

            // An icon the previous instance flagged as missing item models is not reused; it is
            // dropped and rendered again here.
            if (entry[1] as string != Content(s) ||
                (entry[2] is bool stale && stale)) { Drop(sprite); return null; }

            s.Sprite = sprite;
            s.Missing = false;
            // The signature is taken now so the next Tick does not see the inherited icon as
            // changed and re-render it.
            s.Signature = Signature(s);
            s.Db = ObjectDB.instance;

            return sprite;
        }

        /// Anything left in the hand the new mod was never given.
        static void DropLeftovers()
        {
            if (handed == null) return;
            foreach (var entry in handed.Values)
                if (entry[0] is Sprite sprite) Drop(sprite);
            handed.Clear();
        }

        static void Drop(Sprite sprite)
        {
            if (!sprite) return;
            if (sprite.texture) UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }

        /// Everything about an icon that is text (the files its models are read from included, so a
        /// model that changed under the same piece set re-renders too).
        static string Content(State s)
        {
            var text = new StringBuilder($"{s.Prefab.name}|{s.Kind.Width}x{s.Kind.Height}|{Settings.DisplaySize?.Value:F3}");

            // The crib's model files count too, unless a loaded model has files of its own.
            IEnumerable<string> files = s.Kind == Kinds.Crib ? CribModel.Files : null;

            foreach (Transform child in s.Prefab.transform)
            {
                var model = StoreModel.ForVis(child.name);
                // The last child with loaded files wins over the crib's own files.
                if (model?.LoadedFiles != null) files = model.LoadedFiles;
            }
            foreach (var file in files ?? Enumerable.Empty<string>())
                text.Append('|').Append(Path.GetRelativePath(Plugin.Dir, file)).Append('@').Append(File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks : 0);

            return text.ToString();
        }

        /// Rendering needs a device.
        static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// The render for this kind at its current size (the vanilla icon if one can't be made).
        public static Sprite Render(GameObject go, Kind kind)
        {
            if (!states.TryGetValue(kind, out var s)) states[kind] = s = new State() { Kind = kind };
            s.Prefab = go;

            // An icon handed over by the previous instance for the same content is used as is.
            var sprite = Inherit(s);
            if (sprite != null) return sprite;

            return Make(s) ?? Fallback(go, kind);

        }

        public static void Tick()
        {
            if (states.Count == 0 || Headless) return;
            // Whatever the new instance did not inherit by its first Tick is destroyed; after that
            // 'handed' is empty and this does nothing.
            DropLeftovers();

            var db = ObjectDB.instance;

            foreach (var s in states.Values)
            {
                if (!s.Prefab) continue;   // gone
                if (s.Prefab.GetComponent<Piece>() is not { } piece) continue;

                var changed = Signature(s) != s.Signature;
                // The icon renders again only once a different ObjectDB, one that actually has
                // items, is there. The same ObjectDB would give the same missing models.
                var late = s.Missing && db && db != s.Db && db.m_items.Count > 0;

                // If Make returns null, the piece keeps the icon it already has.
                if (changed || late) if (Make(s) is { } sprite) piece.m_icon = sprite;
            }
        }

        /// What the icon depends on: the wood shape (size) and the meshes of the renderers it
        /// draws from.
        static int Signature(State s)
        {
            // The seed holds the kind's shape; for example 3x2 gives 3002. The hashing afterwards
            // wraps silently in C#'s default unchecked int arithmetic.
            var sig = s.Kind.Width * 1000 + s.Kind.Height;

            var root = s.Prefab.transform;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && Kit.ActiveChain(r.transform, root))
                {
                    var mesh = MeshOf(r);
                    // A mesh that is swapped for another object changes its instance ID, and so
                    // the signature.
                    if (mesh != null) sig = sig * 31 + mesh.GetInstanceID();
                }

            // And the version of each loaded model on the piece, so the icon renews itself
            // when a model is reloaded.
            foreach (Transform child in root)
            {
                var model = StoreModel.ForVis(child.name);
                if (model != null) sig = sig * 31 + model.Version;
            }

            return sig;
        }

        static Mesh MeshOf(Renderer r) => r is SkinnedMeshRenderer smr ? smr.sharedMesh
            : r is MeshRenderer && r.GetComponent<MeshFilter>() is { } mf ? mf.sharedMesh : null;

        /// <summary>The hammer menu's icon size: copied off a vanilla icon, once.</summary>
        static int Size()
        {
            if (size > 0) return size;

            var vanilla = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            var icon = vanilla && vanilla.GetComponent<Piece>() is { } piece ? piece.m_icon : null;

            // The size is the larger side of the vanilla icon, kept between 32 and MaxRender.
            size = icon ? Mathf.Clamp(
                    Mathf.RoundToInt(Mathf.Max(icon.rect.width, icon.rect.height)), 32, MaxRender)
                : DefaultSize;

            Plugin.Log.LogInfo(icon
                ? $"Icons: the wood chest's hammer icon is {icon.rect.width:0}x{icon.rect.height:0} px; " +
                  $"ours are rendered at {size}x{size}."
                : $"Icons: no vanilla chest icon to measure; ours are rendered at {size}x{size}.");

            return size;
        }

        /// The whole store in one view, shrunk from a supersampled render.
        static Sprite Make(State s)
        {
            // The signature is stored before anything can fail, so a render that returns null or
            // throws is not retried every Tick. It is retried only when the signature moves again.
            s.Signature = Signature(s);   // what this render was made from
            if (Headless) return null;

            GameObject showcase = null;
            var meshes = new List<Mesh>();

            try
            {
                showcase = Showcase(s, meshes, out var missing);
                if (!showcase) return null;

                var size = Size();
                // The supersample factor is capped so the big render stays within MaxRender. A
                // size of 128 gives 4 (a 512 render), 200 gives 2 (400), and 512 or more gives 1
                // (no shrink).
                var ss = Mathf.Clamp(MaxRender / size, 1, Supersample);
                var render = RenderManager.Instance.Render(new RenderManager.RenderRequest(showcase)
                {
                    Rotation = View,
                    Width = size * ss,
                    Height = size * ss,
                });

                if (!render) return null;

                // The icon this one replaces is destroyed with its texture.
                var old = s.Sprite;
                s.Sprite = Shrink(render, ss, s.Kind.Prefab);
                Drop(old);
                s.Missing = missing;
                s.Db = ObjectDB.instance;

                Plugin.Log.LogInfo($"{s.Kind.Title}: hammer icon rendered " +
                                   $"({size}x{size} px from {size * ss}x{size * ss}" +
                                   $"{(missing ? "; some item models not found yet, rendered again once the game has them" : "")}).");
                if (Dump.Value) Save(s);
                return s.Sprite;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{s.Kind.Title}: icon render failed ({e.Message}).");
                return null;
            }
            finally
            {
                // The showcase is destroyed at once, within the same call, and the combined meshes
                // Fill made are freed with it. Both exist only for this render.
                if (showcase) UnityEngine.Object.DestroyImmediate(showcase);
                foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }

        /// The piece's own renderers followed by every loaded model's goods, each in place.
        static GameObject Showcase(State s, List<Mesh> meshes, out bool missing)
        {
            missing = false;
            var vis = s.Prefab.transform;
            var go = new GameObject("storehouse_icon_" + s.Kind.Prefab);
            var root = new GameObject("pivot").transform;
            root.SetParent(go.transform, false);

            // Every part is placed in store-local space, so the showcase does not depend on where
            // the prefab sits in the world.
            var worldToStore = vis.worldToLocalMatrix;    // before the model stack is moved
            var parts = 0;

            // The wood shape first
            foreach (var r in vis.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && Kit.ActiveChain(r.transform, vis))
                {
                    var mesh = MeshOf(r);
                    if (mesh == null) continue;
                    Part(root, mesh, r.sharedMaterials, worldToStore * r.transform.localToWorldMatrix);
                    parts++;
                }

            // A model is a root of its own, parented to the piece: fill it with goods
            // (a model that is not ready adds nothing)
            foreach (Transform child in vis)
            {
                var model = StoreModel.ForVis(child.name);
                if (model is { Ready: true })
                    parts += Fill(root, worldToStore * child.localToWorldMatrix, model, s.Kind, meshes, ref missing);
            }

            // With no parts there would be no renderer, and all[0] below would fail.
            if (parts == 0) { UnityEngine.Object.DestroyImmediate(go); return null; }

            // Centred, ready for the camera
            var all = root.GetComponentsInChildren<Renderer>();
            // The bounds are seeded from a real renderer; a default Bounds sits at the origin and
            // would pull the centre towards it.
            var bounds = all[0].bounds;
            foreach (var r in all) bounds.Encapsulate(r.bounds);
            // This moves the pivot so the bounds' centre lands on the showcase's origin, which
            // centres it for the camera.
            root.localPosition = -bounds.center;

            return go;
        }

        static void Part(Transform parent, Mesh mesh, Material[] mats, Matrix4x4 m)
        {
            var child = new GameObject(mesh.name);
            var t = child.transform;
            t.SetParent(parent, false);
            // The matrix is split back into position, rotation and scale; lossyScale cannot carry
            // shear, so a sheared transform comes out approximate.
            t.localPosition = m.GetColumn(3);
            t.localRotation = m.rotation;
            t.localScale = m.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        /// The big render, box-downsampled to the size the hammer menu draws (averaging
        /// premultiplied colour keeps the thin foliage edges from going dark)
        static Sprite Shrink(Sprite big, int ss, string name)
        {
            var tex = big.texture;
            // A factor of 1 means the render is already final size; it is only renamed.
            if (ss <= 1) { tex.name = name + "_icon"; return big; }

            var w = tex.width / ss;
            var h = tex.height / ss;
            var src = tex.GetPixels32();
            var dst = new Color32[w * h];

            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    float r = 0, g = 0, b = 0, a = 0;
                    for (var j = 0; j < ss; j++)
                        for (var i = 0; i < ss; i++)
                        {
                            var p = src[(y * ss + j) * tex.width + x * ss + i];
                            // The sums are alpha-weighted, so a fully transparent sample adds
                            // nothing to the colour. Dividing by the summed alpha undoes the
                            // weighting. With ss = 4, one opaque red sample among 15 clear ones
                            // stays 255 red at alpha 255/16 ≈ 16, instead of turning into a dark
                            // 16 red.
                            r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; a += p.a;
                        }
                    // A block with no coverage at all becomes transparent black; the check also
                    // keeps r / a from dividing by zero.
                    dst[y * w + x] = a > 0
                        ? new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(r / a), 0, 255),
                                      (byte)Mathf.Clamp(Mathf.RoundToInt(g / a), 0, 255),
                                      (byte)Mathf.Clamp(Mathf.RoundToInt(b / a), 0, 255),
                                      (byte)Mathf.RoundToInt(a / (ss * ss)))
                        : default;
                }

            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name + "_icon" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(dst);
            texture.Apply();

            // The big render is replaced by the new texture, so both its sprite and texture are
            // freed here.
            UnityEngine.Object.Destroy(big);
            UnityEngine.Object.Destroy(tex);

            return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        /// A plain render of the piece itself, else a vanilla icon for the kinds that have one.
        static Sprite Fallback(GameObject go, Kind kind)
        {
            try
            {
                if (!Headless)
                {
                    var sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                    {
                        Rotation = View,
                        Width = Size(),
                        Height = Size(),
                    });
                    if (sprite != null && sprite) return sprite;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{kind.Title}: icon render failed ({e.Message}); using a vanilla icon.");
            }

            // Only the crib and the bin have a vanilla icon to fall back to; any other kind gets
            // null.
            var vanilla = kind == Kinds.Crib ? "wood_stack" : kind == Kinds.Bin ? "stone_pile" : null;
            var prefab = vanilla != null ? PrefabManager.Instance.GetPrefab(vanilla) : null;

            return prefab && prefab.GetComponent<Piece>() is { } piece ? piece.m_icon : null;
        }

        /// Dev: the icon as a PNG in the cache folder.
        static void Save(State s)
        {
            if (!s.Sprite || !s.Sprite.texture) return;

            try
            {
                var dir = Path.Combine(Paths.CachePath, "Storehouse-icons");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, s.Kind.Prefab + ".png");
                File.WriteAllBytes(path, s.Sprite.texture.EncodeToPNG());
                Plugin.Log.LogInfo($"{s.Kind.Title}: icon saved to {path}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{s.Kind.Title}: icon not saved ({e.Message}).");
            }
        }

        /// The model's goods: a default item in every slot packed over its planks, and each
        /// unit's demo item (else a default) on its copies; readable meshes merged by material.
        static int Fill(Transform parent, Matrix4x4 store, StoreModel model, Kind kind,
            List<Mesh> meshes, ref bool missing)
        {
            var defaults = Defaults(kind.Slug);
            var groups = new Dictionary<Material, List<CombineInstance>>();
            var parts = 0;

            void Put(ItemVisual look, Matrix4x4 v)
            {
                foreach (var part in look.Parts)
                {
                    var m = store * v * part.M;
                    // A mesh that is not readable cannot go into CombineMeshes, so it gets its own
                    // object instead.
                    if (!part.Readable) { Part(parent, part.Mesh, part.Mats, m); parts++; continue; }

                    for (var j = 0; j < part.Mesh.subMeshCount; j++)
                    {
                        // A submesh past the end of the material list reuses the last material,
                        // and submeshes without a material are skipped.
                        var material = part.Mats.Length != 0 ? part.Mats[Mathf.Min(j, part.Mats.Length - 1)] : null;
                        if (!material) continue;
                        if (!groups.TryGetValue(material, out var combine)) groups[material] = combine = new List<CombineInstance>();
                        combine.Add(new CombineInstance { mesh = part.Mesh, subMeshIndex = j, transform = m });
                    }
                }
            }

            // The plain goods: one default item per slot, packed over the planks
            if (model.Planks.Count > 0)
            {
                var looks = new List<ItemVisual>();
                // There is one item per slot and at least one. A 3x2 kind packs 6, cycling through
                // the defaults list (k % Length).
                for (var k = 0; k < Mathf.Max(1, kind.Width * kind.Height); k++)
                {
                    var look = Item(defaults[k % defaults.Length]);
                    if (look == null) missing = true;
                    looks.Add(look);
                }

                var heap = Packing.Pack(model.Planks, looks,
                    Packing.Planks(Enumerable.Range(0, looks.Count), looks.Count, model.Planks.Count),
                    Settings.DisplaySize.Value);
                // Packing can leave a slot without a place (null); that slot and any unloadable
                // item draw nothing.
                for (var k = 0; k < heap.Count; k++)
                    if (heap[k] is { } v && looks[k] != null) Put(looks[k], v);
            }

            // And each unit's copies
            for (var i = 0; i < model.Units.Count; i++)
            {
                var unit = model.Units[i];
                if (unit.Copies.Count == 0) continue;

                var item = Item(unit.Demo);
                // An item counts as missing only when a demo was named and is not found. A unit
                // without a demo simply uses a default.
                if (item == null && unit.Demo != null) missing = true;

                var look = item ?? Item(defaults[i % defaults.Length]);
                if (look == null) { missing = true; continue; }

                var shown = model.Display ? 1 : unit.Copies.Count;   // a display shows one
                var wears = kind.Slug == "rootbin" ? look.Topless : look;   // the root bin's goods without their tops
                for (var k = 0; k < shown; k++)
                    Put(wears, StoreModel.Place(unit, unit.Copies[k], look, item, model.Display, model.Kind?.ItemSize?.Value ?? 1f));
            }

            // One material, one mesh
            foreach (var group in groups)
            {
                // The index format is 32-bit because a merged group of many items can pass the
                // 65535 vertices a 16-bit index allows.
                var mesh = new Mesh { name = "storehouse_icon_" + group.Key.name, indexFormat = IndexFormat.UInt32 };
                mesh.CombineMeshes(group.Value.ToArray(), true, true);
                meshes.Add(mesh);
                // The transforms are already baked in by CombineInstance, so the merged mesh sits
                // at identity.
                Part(parent, mesh, new[] { group.Key }, Matrix4x4.identity);
                parts++;
            }

            return parts;
        }

        /// An item's visual, from ObjectDB or else the prefab manager (null if there is no such item).
        static ItemVisual Item(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            // If ObjectDB is not there yet or lacks the item, the prefab manager's registry is
            // tried instead.
            if (!prefab || !prefab.GetComponent<ItemDrop>()) prefab = PrefabManager.Instance.GetPrefab(name);

            return prefab && prefab.GetComponent<ItemDrop>() ? ItemVisual.Get(prefab) : null;
        }

        static string[] Defaults(string slug) => slug switch
        {
            "meadrack" => new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadHealthMedium",
                                  "MeadEitrMinor", "MeadPoisonResist", "MeadFrostResist", "BarleyWine", "MeadTasty" },
            "larder" => new[] { "Bread", "CookedMeat", "LoxPie", "CarrotSoup", "TurnipStew",
                                "Sausages", "QueensJam", "FishWraps", "SerpentStew", "MeatPlatter" },
            // Meat, all raw
            "meatrack" => new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "FishRaw", "ChickenMeat", "LoxMeat" },
            // The raw veg
            "rootbin" => new[] { "Carrot", "Turnip", "Onion", "Mushroom", "Barley", "Flax" },
            "orebin" => new[] { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOreNew" },
            "bunker" or "bunkeropen" => new[] { "Coal", "Stone", "Flint" },
            "emergencyshelf" => new[] { "MeadHealthMinor", "Bread", "MeadStaminaMinor", "CookedMeat", "MeadHealthMedium",
                                        "QueensJam", "MeadEitrMinor", "Sausages", "MeadPoisonResist", "LoxPie" },
            _ => new[] { "Wood" },
        };
    }
}
