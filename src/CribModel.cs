using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse
{
    // The Timber Crib's own model: a frame mesh and a logs mesh sharing one atlas, loaded from
    // files that are reloaded when they change on disk.
    internal static class CribModel
    {
        internal static Mesh Frame, Logs;
        internal static int[] LogTris;
        internal static int[] LogEnds;
        private static Material mat;
        private static Texture2D tex;
        /// <summary>
        /// The newest write time of the three model files at the last successful load.
        /// </summary>
        private static DateTime stamp;

        /// <summary>
        /// An empty setting means the assets/crib folder beside the plugin; otherwise the crib
        /// subfolder of the setting.
        /// </summary>
        private static string Dir => string.IsNullOrWhiteSpace(Settings.ModelFolder.Value)
            ? Path.Combine(Plugin.Dir, "assets", "crib")
            : Path.Combine(Settings.ModelFolder.Value.Trim(), "crib");

        /// <summary>
        /// Order matters: Load reads index 0 as the frame, 1 as the logs and 2 as the atlas.
        /// </summary>
        internal static string[] Files => new[]
        {
            Path.Combine(Dir, "Crib.obj"), Path.Combine(Dir, "CribLogs.obj"), Path.Combine(Dir, "crib_atlas.png")
        };

        public static void Build(GameObject go, Container container)
        {
            mat = Atlas.Material(go, "storehouse_crib", "Timber Crib");
            // Headless (tests) has no material; the meshes still load, the atlas upload is skipped.
            if ((mat || Plugin.Headless) && Load()) Dress(go, quiet: false);
            else Plugin.Log.LogError(
                $"Timber Crib: model files missing in {Dir}; the crib stays a plain wood chest.");
        }

        // Puts the crib's own model on a prefab: the vanilla skin stripped, the frame and logs
        // added with the shared atlas material, and the piece finished around the frame's bounds.
        public static void Dress(GameObject go, bool quiet)
        {
            if ((!mat && !Plugin.Headless) || !Frame || LogEnds == null) return;
            var root = Kitbash.Strip(go, "storehouse_crib");
            Part(root, "frame", Frame);
            Part(root, "logs", Logs);
            go.AddComponent<CribFill>();
            Kitbash.Finish(go, root, Frame.bounds, WearNTear.MaterialType.Wood, 1200f, quiet, true);
            if (!quiet) Plugin.Log.LogInfo(
                $"Timber Crib: own model from {Dir}, frame {Frame.triangles.Length / 3} + logs {LogTris.Length / 3} triangles, {LogEnds.Length} logs, {Frame.bounds.size:F2} m.");
        }

        // Reads the two meshes and the atlas; the atlas goes onto the material when there is one.
        private static bool Load()
        {
            var files = Files;
            // All three files must exist; one missing fails the whole load.
            if (!files.All(File.Exists)) return false;
            var ends = new List<int>();
            var frame = ObjMesh.Load(files[0], true);
            var logs = ObjMesh.Load(files[1], true, ends);
            // A failed load destroys the meshes it made, so retries do not pile them up.
            bool Fail() { if (frame) UnityEngine.Object.Destroy(frame); if (logs) UnityEngine.Object.Destroy(logs); return false; }
            byte[] png;
            // A file still locked by a writer fails this load; since the stamp is not advanced,
            // the next check tries again.
            try { png = File.ReadAllBytes(files[2]); }
            catch (IOException) { return Fail(); }
            if (!frame || !logs || png.Length == 0) return Fail();
            if (mat)
            {
                // One texture is reused across reloads; LoadImage resizes it from the 2x2
                // placeholder to the PNG's size.
                if (!tex) tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "storehouse_crib_atlas" };
                if (!tex.LoadImage(png)) return Fail();
                // Point filtering keeps the atlas texels sharp.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Repeat;
                mat.SetTexture("_MainTex", tex);
            }
            // The statics change only after every file has loaded, so a failed reload keeps the
            // previous model in use.
            Frame = frame;
            Logs = logs;
            LogTris = logs.triangles;
            LogEnds = ends.ToArray();
            stamp = files.Max(File.GetLastWriteTimeUtc);
            return true;
        }

        // When the files changed on disk, loads them again and puts the new meshes on the
        // prefab and on every crib in the world.
        public static void CheckForChanges()
        {
            // This runs only with a material and after a first successful load, so a headless run
            // never reloads.
            if (!mat || !Frame || !Files.All(File.Exists) || Files.Max(File.GetLastWriteTimeUtc) <= stamp) return;
            // The old meshes are destroyed only after every filter points at the new ones.
            var oldFrame = Frame;
            var oldLogs = Logs;
            if (!Load()) return;
            int n = 0;
            // The prefab first, then every crib in the world.
            var prefab = PrefabManager.Instance.GetPrefab(Kinds.Crib.Prefab);
            if (prefab) Apply(prefab);
            foreach (var fill in UnityEngine.Object.FindObjectsByType<CribFill>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // The prefab was already updated above.
                if (fill.gameObject == prefab) continue;
                Apply(fill.gameObject);
                fill.Rebind();
                n++;
            }
            UnityEngine.Object.Destroy(oldFrame);
            UnityEngine.Object.Destroy(oldLogs);
            Plugin.Log.LogInfo(
                $"Timber Crib: model reloaded from {Dir} ({Frame.triangles.Length / 3} + {LogTris.Length / 3} triangles, {LogEnds.Length} logs), {n} crib(s) in the world updated.");
        }

        private static void Apply(GameObject go)
        {
            // Transform.Find with no slash looks only at direct children, so the model must sit
            // right under the object.
            var root = go.name == "storehouse_crib" ? go.transform : go.transform.Find("storehouse_crib");
            if (!root) return;
            var fm = root.Find("frame")?.GetComponent<MeshFilter>();
            if (fm) fm.sharedMesh = Frame;
            var lm = root.Find("logs")?.GetComponent<MeshFilter>();
            if (lm) lm.sharedMesh = Logs;
            // Colliders are refit only when the model is a child host; an object that is itself
            // the model keeps its colliders.
            if (root != go.transform)
            {
                Geometry.FitColliders(go, Frame.bounds, go.name);
                Geometry.SolidFrame(go, root, go.name);
            }
            var lod = root.GetComponent<LODGroup>();
            if (lod) lod.RecalculateBounds();
        }

        internal static void Part(Transform parent, string name, Mesh mesh)
        {
            var g = new GameObject(name) { layer = parent.gameObject.layer };
            // Not keeping the world position leaves the part at the parent's origin, with no extra
            // rotation or scale.
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
        }

        // Adds the crib's model as a child under an existing prefab's pivot, with its own
        // LODGroup; null while the model is not loaded.
        internal static GameObject Skin(Transform root)
        {
            if (!mat || !Frame || LogEnds == null) return null;
            var host = new GameObject("storehouse_crib") { layer = root.gameObject.layer }.transform;
            host.SetParent(root, false);
            Part(host, "frame", Frame);
            Part(host, "logs", Logs);
            host.gameObject.AddComponent<CribFill>();
            var lod = host.gameObject.AddComponent<LODGroup>();
            // With one LOD level, the crib is culled once it covers less than 3% of the screen
            // height.
            lod.SetLODs(new[] { new LOD(0.03f, host.GetComponentsInChildren<Renderer>(true)) });
            lod.RecalculateBounds();
            return host.gameObject;
        }

        internal static void Release()
        {
            foreach (var a in new UnityEngine.Object[] { mat, tex, Frame, Logs })
                if (a) UnityEngine.Object.Destroy(a);
            // With these fields nulled, Dress, Skin and CheckForChanges return early until Build
            // runs again.
            mat = null; tex = null; Logs = null; Frame = null; LogTris = null; LogEnds = null;
        }
    }
}
