/*
 * Rebuilds the vanilla chest prefab with OBJ meshes from assets/strongbox, choosing a replacement
 * for each renderer by keywords in its vanilla mesh name. Optional JSON metadata supplies flip_x,
 * the lid's open and closed poses, and the snow plane's placement. While swapping, it gathers the
 * bounds of the body and the closed lid. A collision mesh file then sets the body collider when
 * that collider is a MeshCollider or a BoxCollider; otherwise the colliders are fitted to the
 * gathered bounds. Without the body file, the vanilla chest is only scaled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Calsato.Storehouse
{
    // The Hauler's Strongbox, built from its own OBJ model. The body mesh becomes the chest, the
    // lid mesh the lid (each with its own LOD file), the snow plane is placed from the metadata,
    // and the colliders are fitted to the model.
    internal static class StrongboxModel
    {
        /// <summary>
        /// Multiplies the prefab's existing scale, widening x and z by 2 and raising y by 1.6.
        /// </summary>
        private static readonly Vector3 FallbackScale = new Vector3(2f, 1.6f, 2f);

        public static void Build(GameObject go, Container container)
        {
            var dir = Path.Combine(Plugin.Dir, "assets", "strongbox");
            var meta = LoadMeta(dir);
            // False when there is no metadata or it has no flip_x key; the same flag goes to every
            // OBJ load below.
            bool flipX = Json.Bool(meta, "flip_x") ?? false;

            var body = ObjMesh.Load(Path.Combine(dir, "StrongboxBody.obj"), flipX);
            if (body == null)
            {
                // No model file: keep the vanilla chest, scaled to the Strongbox's footprint.
                go.transform.localScale = Vector3.Scale(go.transform.localScale, FallbackScale);
                Plugin.Log.LogWarning($"Hauler's Strongbox: no model at {dir}; using the vanilla black metal chest " +
                    "scaled x" + FallbackScale.x + " wide/deep, x" + FallbackScale.y + " high (colliders scale along).");
                return;
            }
            var lid = ObjMesh.Load(Path.Combine(dir, "StrongboxLid.obj"), flipX);
            // LOD files are optional; a missing one falls back to the full mesh, so LOD renderers
            // still show the new model. lidLod stays null when the lid is missing too.
            var bodyLod = ObjMesh.Load(Path.Combine(dir, "StrongboxBodyLOD.obj"), flipX) ?? body;
            var lidLod = ObjMesh.Load(Path.Combine(dir, "StrongboxLidLOD.obj"), flipX) ?? lid;

            if (meta != null)
            {
                var keys = string.Join(", ", meta.Keys);
                Plugin.Log.LogInfo("Hauler's Strongbox: model metadata keys: " + keys);
            }

            // The open-lid renderers are told apart partly by sitting under the container's m_open
            // object.
            var openHost = container.m_open ? container.m_open.transform : null;
            var root = go.transform;
            // any records whether bounds has been seeded yet; encapsulating into the default
            // Bounds would pull the origin into the result.
            var bounds = default(Bounds);
            bool any = false;
            int swapped = 0;

            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh || !mf.GetComponent<MeshRenderer>()) continue;
                var t = mf.transform;
                string meshNameLow = mf.sharedMesh.name.ToLowerInvariant();

                // The snow plane keeps its mesh and material and gets its transform from the metadata.
                if (meshNameLow.Contains("snow"))
                {
                    Snow(t, meta, root);
                    continue;
                }

                // Lid keywords win: a mesh named with both "lid" and "chest" is treated as the
                // lid.
                bool isLid = meshNameLow.Contains("lid") || meshNameLow.Contains("top");
                bool isBody = meshNameLow.Contains("chest");
                if (!isLid && !isBody)
                {
                    Plugin.Log.LogInfo($"Hauler's Strongbox: left '{mf.sharedMesh.name}' on {Inspect.Path(t, root)} as it is.");
                    continue;
                }

                bool isOpen = (openHost && t.IsChildOf(openHost))
                              || meshNameLow.Contains("open") || t.name.ToLowerInvariant().Contains("open");
                bool isLod = meshNameLow.Contains("lod");

                // For example, a vanilla mesh named "chest_lod" is not a lid and contains "lod",
                // so it gets bodyLod.
                Mesh replacement = isLid ? (isLod ? lidLod : lid) : (isLod ? bodyLod : body);
                if (replacement == null)
                {
                    Plugin.Log.LogWarning($"Hauler's Strongbox: no replacement for mesh '{mf.sharedMesh.name}' on {Inspect.Path(t, root)}; kept vanilla.");
                    continue;
                }
                Plugin.Log.LogInfo($"Hauler's Strongbox: {Inspect.Path(t, root)}: '{mf.sharedMesh.name}' -> '{replacement.name}'");
                mf.sharedMesh = replacement;
                swapped++;

                if (isLid)
                {
                    // The open and closed lids each take their own pose; pos, rot and scale are
                    // each applied only when present.
                    var pose = Json.Obj(meta, isOpen ? "lid_transform_open" : "lid_transform_closed");
                    if (pose != null)
                    {
                        if (Json.Vec3(pose, "pos") is Vector3 p) t.localPosition = p;
                        if (Json.Quat(pose, "rot") is Quaternion r) t.localRotation = r;
                        if (Json.Vec3(pose, "scale") is Vector3 s) t.localScale = s;
                    }
                }

                // Bounds for the colliders: the body and the closed lid, LOD meshes left out.
                if (!isLod && !(isLid && isOpen))
                {
                    var b = Geometry.BoundsIn(root, t, replacement.bounds);
                    if (any) bounds.Encapsulate(b); else { bounds = b; any = true; }
                }
            }
            Plugin.Log.LogInfo($"Hauler's Strongbox: model loaded ({body.vertexCount} body verts" +
                (lid != null ? $", {lid.vertexCount} lid verts" : ", no lid mesh") + $"), {swapped} renderer(s) swapped.");
            // The swapped meshes change the renderers' extents, so every LODGroup's bounds are
            // recomputed.
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) lod.RecalculateBounds();

            // A collision mesh (StrongboxCollider.obj) on the body's collider, falling back to the
            // fit below when there is no such file or collider.
            var collisionMesh = ObjMesh.Load(Path.Combine(dir, "StrongboxCollider.obj"), flipX);
            // Picks the first non-trigger collider whose object name contains "collider".
            var bodyCollider = go.GetComponentsInChildren<Collider>(true)
                .FirstOrDefault(c => !c.isTrigger && c.name.ToLowerInvariant().Contains("collider"));
            // Each applied branch returns, which skips the bounds fit below; any other collider
            // type, or no matching collider, falls through to it.
            if (collisionMesh)
            {
                if (bodyCollider is MeshCollider mc)
                {
                    mc.sharedMesh = collisionMesh;
                    Plugin.Log.LogInfo($"Hauler's Strongbox: MeshCollider on {Inspect.Path(mc.transform, root)} now uses '{collisionMesh.name}' ({collisionMesh.bounds.size:F2} local).");
                    return;
                }
                if (bodyCollider is BoxCollider bc)
                {
                    bc.center = collisionMesh.bounds.center;
                    bc.size = collisionMesh.bounds.size;
                    Plugin.Log.LogInfo($"Hauler's Strongbox: BoxCollider on {Inspect.Path(bc.transform, root)} set to {bc.size:F2} local.");
                    return;
                }
            }
            // When no body or closed-lid renderer was swapped, the vanilla colliders stay as they
            // are.
            if (any) Geometry.FitColliders(go, bounds, "Hauler's Strongbox");
        }

        // The snow plane: the transform from "snow", or else a fit parsed from "snow_hint".
        private static void Snow(Transform t, Dictionary<string, object> meta, Transform root)
        {
            // "snow" takes precedence over "snow_hint"; the plane's rotation is never changed.
            var snow = Json.Obj(meta, "snow");
            if (snow != null)
            {
                if (Json.Vec3(snow, "pos") is Vector3 p) t.localPosition = p;
                if (Json.Vec3(snow, "scale") is Vector3 s) t.localScale = s;
            }
            else if (meta != null && meta.TryGetValue("snow_hint", out var hintObj) && hintObj is string hint)
            {
                // e.g. "snow_hint": "snow top sheet, use about y=0.0109 (the box top), scale (1.0285,0.9944,1.029)"
                var m = Regex.Match(hint, @"use about y=([-0-9.]+)[^,]*, scale \(([-0-9.]+),([-0-9.]+),([-0-9.]+)\)");
                if (!m.Success) return;
                // Parsing with InvariantCulture reads the decimal point the same way in every
                // locale. For the example hint, y becomes 0.0109 while x and z keep their values,
                // and the scale becomes (1.0285, 0.9944, 1.029).
                float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                t.localPosition = new Vector3(t.localPosition.x, F(1), t.localPosition.z);
                t.localScale = new Vector3(F(2), F(3), F(4));
            }
            else return;
            // Reached only when one of the two sources set the transform.
            Plugin.Log.LogInfo($"Hauler's Strongbox: snow plane {Inspect.Path(t, root)} at {t.localPosition:F3}, scale {t.localScale:F3}.");
        }

        private static Dictionary<string, object> LoadMeta(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            string file = Path.Combine(folder, "strongbox.json");
            // Without strongbox.json, the first .json file that Directory.GetFiles lists is used
            // instead.
            if (!File.Exists(file)) file = Directory.GetFiles(folder, "*.json").FirstOrDefault();
            if (file == null) return null;
            // JSON whose root is not an object yields null through the cast; read and parse
            // exceptions are logged as warnings and also give null.
            try { return Json.Parse(File.ReadAllText(file)) as Dictionary<string, object>; }
            catch (Exception e) { Plugin.Log.LogWarning($"Hauler's Strongbox: could not read {file}: {e.Message}"); return null; }
        }
    }
}
