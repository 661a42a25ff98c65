/*
 * Reads a per-slug display description, checks the files it lists against SHA-256 hashes, and
 * builds one welded native mesh per item kind plus per-region face-keep tables for each copy. Each
 * frame, Faces decides which faces of each shown copy to draw and trims the least visible ones
 * when the scene exceeds Budget triangles. Builder then merges the chosen faces of many copies,
 * already transformed, into one mesh. GameMaterial picks and caches the game material each
 * prefab's merged mesh is drawn with. Load must succeed before the other members have anything to
 * work on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace Calsato.Storehouse
{
    // Native meshes for the ossuary piles, drawn in place of the game's.
    // Nothing here is loaded if the display files are absent or do not match
    // their recorded hashes.
    internal sealed class PileDisplay
    {
        /// <summary>
        /// Taken from the document's "schema" value; Load returns null for anything other than the
        /// v4 name.
        /// </summary>
        public string Schema;

        /// <summary>
        /// V, N, T and UV are parallel arrays indexed by vertex, and every three entries of Tri
        /// form one face.
        /// </summary>
        public sealed class KindMesh
        {
            public string Material;
            /// <summary>
            /// Read from "template_fit_longest_m" in the mesh document, or 0.36 when that key is
            /// absent.
            /// </summary>
            public float TemplateLongest;
            public Vector3[] V, N;
            public Vector4[] T;
            public Vector2[] UV;
            public int[] Tri;
            public Bounds Bounds;
            public int Faces { get { return Tri.Length / 3; } }
        }

        /// <summary>
        /// Each array is indexed first by the copy's row from Index, then by face. A face j is kept
        /// when Keep[row][j] is at least the copy's prefix, and it counts as primary when
        /// Primary[row][j] is.
        /// </summary>
        public sealed class Region
        {
            public int[][] Keep, Primary;
            public double[][] Area;
            /// <summary>
            /// Maps a copy id to its row; if an id repeats in copy_ids, its last position wins.
            /// </summary>
            public readonly Dictionary<string, int> Index =
                new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public readonly Dictionary<string, KindMesh> Meshes =
            new Dictionary<string, KindMesh>(StringComparer.Ordinal);
        public readonly Dictionary<string, Region> Regions =
            new Dictionary<string, Region>(StringComparer.Ordinal);
        /// <summary>
        /// Copies listed here are always drawn whole and are never trimmed.
        /// </summary>
        public readonly HashSet<string> Exempt =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Caches one result per prefab, including a null result, so each prefab is matched and
        /// logged only once.
        /// </summary>
        private readonly Dictionary<string, Material> gameMaterials =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        /// <summary>
        /// Triangle target for the whole frame, compared against Report.Total.
        /// </summary>
        public const int Budget = 85000;

        /// <summary>
        /// Returns null with why still null when the display file does not exist, and null with a
        /// reason for every other failure.
        /// </summary>
        public static PileDisplay Load(string dir, string slug, out string why)
        {
            why = null;
            string p = Path.Combine(dir, slug + "_display.json");
            if (!File.Exists(p)) return null;
            var root = Json.Parse(File.ReadAllText(p)) as Dictionary<string, object>;
            if (root == null) { why = "unreadable"; return null; }
            // An absent or empty hash map fails the load, so a display file always names at least
            // one verified export.
            var hashes = Json.Obj(root, "physical_export_sha256");
            if (hashes == null || hashes.Count == 0) { why = "no physical_export_sha256"; return null; }
            foreach (var file in hashes)
            {
                string kp = Path.Combine(dir, file.Key);
                if (!File.Exists(kp)) { why = file.Key + " missing"; return null; }
                // A hash value that is not a string compares unequal and fails the load.
                if (!string.Equals(Sha(kp), file.Value as string, StringComparison.OrdinalIgnoreCase))
                { why = file.Key + " is not the file it was made for"; return null; }
            }
            object sch; object strict;
            var d = new PileDisplay { Schema = root.TryGetValue("schema", out sch) ? sch as string : null };
            // Both conditions must hold, and the strict flag must be a JSON boolean true.
            if (d.Schema != "storehouse.ossuary.display.v4" ||
                !(root.TryGetValue("strict_native_protection", out strict) && strict is bool && (bool)strict))
            { why = d.Schema + ": this build reads storehouse.ossuary.display.v4 with strict native protection"; return null; }
            var meshes = Json.Obj(root, "meshes");
            if (meshes != null)
                foreach (var kind in meshes)
                {
                    // Entries without a native path are skipped quietly, so Faces draws that kind
                    // with the game's full mesh.
                    var e = kind.Value as Dictionary<string, object>;
                    if (e == null) continue;
                    var native = Json.Obj(e, "native");
                    if (native == null) continue;
                    object pathv;
                    if (!native.TryGetValue("path", out pathv)) continue;
                    var rel = pathv as string;
                    if (rel == null) continue;
                    // Paths in the document use '/', and this converts them for the local file
                    // system.
                    string abs = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(abs)) { why = rel + " missing"; return null; }
                    object shaOv;
                    // Unlike the exported files above, a mesh's own hash is optional and is
                    // checked only when present.
                    if (native.TryGetValue("sha256", out shaOv) && shaOv is string shav &&
                        !string.Equals(Sha(abs), shav, StringComparison.OrdinalIgnoreCase))
                    { why = rel + " is not the mesh it lists"; return null; }
                    var meshDoc = Json.Parse(File.ReadAllText(abs)) as Dictionary<string, object>;
                    if (meshDoc == null) { why = rel + " unreadable"; return null; }
                    // Build returns null unless the mesh lists exactly one material.
                    var km = Build(meshDoc, kind.Key);
                    if (km != null) d.Meshes[kind.Key] = km;
                    else Plugin.Log.LogWarning("Ossuary display: " + rel + " has more than one material; " + kind.Key + " is drawn with the game's own mesh.");
                }
            var regions = Json.Obj(root, "regions");
            if (regions != null)
                foreach (var region in regions)
                {
                    var e = region.Value as Dictionary<string, object>;
                    if (e == null) continue;
                    var r = new Region
                    {
                        Keep = Ints(e["face_keep_through_prefix"]),
                        Primary = Ints(e["primary_face_keep_through_prefix"]),
                        Area = ((List<object>)e["face_projected_area_extra_views"])
                            .Select(row => ((List<object>)row).Select(x => Convert.ToDouble(x)).ToArray()).ToArray()
                    };
                    // A copy's position in copy_ids is its row in Keep, Primary and Area.
                    var ids = ((List<object>)e["copy_ids"]).OfType<string>().ToList();
                    for (int k = 0; k < ids.Count; k++) r.Index[ids[k]] = k;
                    d.Regions[region.Key] = r;
                }
            object exv;
            if (root.TryGetValue("cull_exempt_copy_ids", out exv) && exv is List<object>)
                d.Exempt.UnionWith(((List<object>)exv).OfType<string>());
            return d;
        }
        /// <summary>
        /// Converts a JSON list of lists into a jagged int array, row by row.
        /// </summary>
        static int[][] Ints(object o) { return ((List<object>)o).Select(row => ((List<object>)row).Select(x => Convert.ToInt32(x)).ToArray()).ToArray(); }

        private static string Sha(string path)
        {
            var b = File.ReadAllBytes(path);
            if (path.EndsWith(".obj", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                b = b.Where(x => x != 13).ToArray();    // the archived hash is over LF
            // Produces lowercase hex without dashes, which is the form the recorded hashes are
            // compared against.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        // Source axes come to Unity as x -> -x, y -> -z, z -> y.
        private static Vector3 U(List<object> b)
        {
            // For example, the source point (1, 2, 3) becomes (-1, 3, -2).
            return new Vector3(-Convert.ToSingle(b[0]), Convert.ToSingle(b[2]), -Convert.ToSingle(b[1]));
        }

        /// <summary>
        /// Welds triangle corners: corners that share source vertex, UV and normal reuse one output
        /// vertex. A temporary Unity mesh supplies tangents and bounds.
        /// </summary>
        private static KindMesh Build(Dictionary<string, object> m, string prefab)
        {
            var ms = ((List<object>)m["materials"]).OfType<string>().ToList();
            if (ms.Count != 1) return null;
            string prefix = "VH_" + prefab + "_";
            var pos = ((List<object>)m["vertices"]).Select(o => U((List<object>)o)).ToList();
            var tris = (List<object>)m["triangles"];
            var uvs = (List<object>)m["triangle_uvs"];
            var nrms = (List<object>)m["triangle_normals"];
            var key = new Dictionary<(int, Vector2, Vector3), int>();
            var V = new List<Vector3>(); var N = new List<Vector3>();
            var UV = new List<Vector2>(); var Tri = new List<int>(tris.Count * 3);
            for (int f = 0; f < tris.Count; f++)
            {
                var tpos = (List<object>)tris[f]; var tuv = (List<object>)uvs[f]; var tnm = (List<object>)nrms[f];
                // The axis map in U has determinant -1, a mirror, so reversing the corner order
                // keeps faces pointing outward.
                foreach (int k in new[] { 0, 2, 1 })            // reversed winding
                {
                    int vi = Convert.ToInt32(tpos[k]);
                    var uvr = (List<object>)tuv[k];
                    var uv = new Vector2(Convert.ToSingle(uvr[0]), Convert.ToSingle(uvr[1]));
                    // Normals are normalised before they are used in the weld key, so corners with
                    // equal directions can share a vertex. The key compares floats exactly.
                    var nr = U((List<object>)tnm[k]).normalized;
                    var kk = (vi, uv, nr);
                    int idx;
                    if (!key.TryGetValue(kk, out idx)) { key[kk] = idx = V.Count; V.Add(pos[vi]); N.Add(nr); UV.Add(uv); }
                    Tri.Add(idx);
                }
            }
            // 32-bit indices allow more than 65535 welded vertices.
            var gm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            gm.SetVertices(V); gm.SetNormals(N); gm.SetUVs(0, UV); gm.SetTriangles(Tri, 0);
            // Tangents are computed from the positions, normals and UVs set above, so they must
            // come after SetTriangles.
            gm.RecalculateTangents();
            var km = new KindMesh
            {
                Material = ms[0].StartsWith(prefix, StringComparison.Ordinal) ? ms[0].Substring(prefix.Length) : ms[0],
                TemplateLongest = m.TryGetValue("template_fit_longest_m", out object g) ? Convert.ToSingle(g) : 0.36f,
                V = V.ToArray(), N = N.ToArray(), UV = UV.ToArray(), T = gm.tangents, Tri = Tri.ToArray(),
                Bounds = gm.bounds
            };
            // Only the copied arrays and bounds are kept, so the temporary mesh is released here.
            UnityEngine.Object.Destroy(gm);
            return km;
        }

        /// <summary>
        /// Total and Mandatory start at the frame's other triangles. Hidden counts trimmed copies
        /// with no faces left, and Whole counts native copies drawn complete.
        /// </summary>
        public sealed class Report { public long Total, Mandatory; public int Dropped, Hidden, Whole, Copies; }

        // Returns, per copy, the face indices to draw (null for a copy drawn
        // whole). Over the budget, the faces with the smallest projected area
        // are dropped first, down to the mandatory floor.
        public int[][] Faces(List<FloorPiles.Shown> shown, int frameTris, out Report report)
        {
            report = new Report{ Total = frameTris, Mandatory = frameTris, Copies = shown.Count};
            var faces = new int[shown.Count][];
            var whole = new bool[shown.Count];
            var cand = new (PileDisplay.Region r, int idx, int prefix)[shown.Count];
            for (int i = 0; i < shown.Count; i++)
            {
                var s = shown[i];
                KindMesh k;
                // The faces entry stays null, and such a copy adds nothing to the report.
                if (!Meshes.TryGetValue(s.Item, out k)) { whole[i] = true; continue; }   // no native mesh: full game mesh
                PileDisplay.Region r;
                int idx;
                // A copy is drawn whole when it has no region, its region or id is unknown, or it
                // is exempt, and all its faces then count as mandatory.
                if (s.Region == null || !Regions.TryGetValue(s.Region, out r) ||
                    !r.Index.TryGetValue(s.Copy, out idx) || Exempt.Contains(s.Copy))
                { whole[i] = true; report.Whole++; report.Total += k.Faces; report.Mandatory += k.Faces; continue; }
                // For example, with Keep row [0,3,5], Primary row [0,0,4] and prefix 3, faces 1
                // and 2 are kept and prim is 1.
                int P = s.Prefix, prim = 0;
                var keep = new List<int>();
                for (int j = 0; j < r.Keep[idx].Length; j++)
                {
                    if (r.Keep[idx][j] >= P) keep.Add(j);
                    if (r.Primary[idx][j] >= P) prim++;
                }
                faces[i] = keep.ToArray();
                cand[i] = (r, idx, P);
                if (keep.Count == 0) report.Hidden++;
                report.Total += keep.Count;
                // A copy with any kept face reserves at least one, so trimming cannot make a
                // visible copy vanish.
                report.Mandatory += Math.Max(prim, keep.Count > 0 ? 1 : 0);
            }
            if (report.Total > Budget)
            {
                // For example, a Total of 90000 with Mandatory 20000 gives a floor of 85000 and
                // 5000 faces to drop. If Mandatory is 88000, only 2000 are dropped and the frame
                // stays over Budget.
                long floor0 = Math.Max(Budget, report.Mandatory);
                int over = (int)(report.Total - floor0);
                var order = new List<(double area, string copy, int face, int copyIdx)>();
                for (int i = 0; i < shown.Count; i++)
                {
                    if (whole[i] || faces[i].Length == 0) continue;
                    var (r, idx, P) = cand[i];
                    var area = r.Area[idx];
                    // With a primary face kept, only non-primary faces may be dropped. Otherwise
                    // every face except the largest-area one may be.
                    bool anyPrimary = faces[i].Any(f => r.Primary[idx][f] >= P);
                    int keepOne = -1;
                    if (!anyPrimary)
                        foreach (int f in faces[i]) if (keepOne < 0 || area[f] > area[keepOne]) keepOne = f;
                    foreach (int f in faces[i])
                        if (anyPrimary ? r.Primary[idx][f] < P : f != keepOne)
                            order.Add((area[f], shown[i].Copy, f, i));
                }
                // Ties are broken by copy id and then face index, so the same input always drops
                // the same faces.
                order.Sort((a, b) => a.area != b.area ? a.area.CompareTo(b.area)        // the smallest visual effect first
                    : string.CompareOrdinal(a.copy, b.copy) != 0 ? string.CompareOrdinal(a.copy, b.copy) : a.face.CompareTo(b.face));
                var drop = new Dictionary<int, HashSet<int>>();
                // If there are fewer candidates than over, all of them are dropped and Total stays
                // above the floor.
                for (int i = 0; i < over && i < order.Count; i++)
                {
                    if (!drop.TryGetValue(order[i].copyIdx, out var hs)) drop[order[i].copyIdx] = hs = new HashSet<int>();
                    hs.Add(order[i].face);
                }
                foreach (var kv in drop) faces[kv.Key] = faces[kv.Key].Where(f => !kv.Value.Contains(f)).ToArray();
                report.Dropped = Math.Min(over, order.Count);
                report.Total -= report.Dropped;
            }
            return faces;
        }

        // One cached game material per prefab: the one named like the native
        // mesh's material, else the only one the game's visual has. Logs the
        // normalised sizes of both meshes.
        public Material GameMaterial(string prefab, KindMesh k, ItemVisual look)
        {
            if (gameMaterials.TryGetValue(prefab, out Material m)) return m;
            // Unity's bool conversion skips null or destroyed materials.
            var all = look.Parts.SelectMany(p => p.Mats).Where(x => x).Distinct().ToList();
            // Unity appends " (Instance)" to instanced material names, so that suffix is removed
            // before comparing.
            m = all.FirstOrDefault(x => x.name.Replace(" (Instance)", "") == k.Material) ??
                (all.Count == 1 ? all[0] : null);
            // Scales a size so its largest component is 1, floored at 1e-6 to avoid dividing by
            // zero; (2, 1, 0.5) becomes (1, 0.5, 0.25).
            Vector3 Unit(Vector3 v) { float o = Mathf.Max(1e-6f, Mathf.Max(v.x, Mathf.Max(v.y, v.z))); return v / o; };
            gameMaterials[prefab] = m;
            Plugin.Log.LogInfo("Ossuary display: " + prefab + " '" + k.Material + "' -> " +
                (m ? "'" + m.name + "'" : "no game material, its own mesh") + "; " +
                string.Format("native {0:F3} at {1} faces, the game's {2:F3} at {3} (longest 1).",
                Unit(k.Bounds.size), k.Faces, Unit(look.Bounds.size), look.Triangles));
            return m;
        }

        // Gathers transformed faces of several copies into one mesh.
        public sealed class Builder
        {
            private readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            private readonly List<Vector4> t = new List<Vector4>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> tri = new List<int>();
            /// <summary>
            /// Remaps source vertex indices to merged indices during one Add. It only grows.
            /// </summary>
            private int[] map = new int[0];
            public int Faces { get { return tri.Count / 3; } }

            public void Add(KindMesh k, Matrix4x4 at, Quaternion rot, IEnumerable<int> faces)
            {
                if (map.Length < k.V.Length) map = new int[k.V.Length];
                // Resetting the map for each Add shares vertices within a copy but never between
                // copies.
                for (int i = 0; i < k.V.Length; i++) map[i] = -1;
                // A null face list, as Faces returns for whole copies, adds every face.
                foreach (int f in faces ?? Enumerable.Range(0, k.Faces))
                    for (int j = 0; j < 3; j++)
                    {
                        int s = k.Tri[3 * f + j];
                        if (map[s] < 0)
                        {
                            map[s] = v.Count;
                            v.Add(at.MultiplyPoint3x4(k.V[s]));
                            // Positions take the full matrix, but normals and tangents turn by rot
                            // alone, and the tangent's w keeps its handedness sign.
                            n.Add(rot * k.N[s]);
                            Vector4 tg = k.T[s]; Vector3 d = rot * new Vector3(tg.x, tg.y, tg.z);
                            t.Add(new Vector4(d.x, d.y, d.z, tg.w));
                            uv.Add(k.UV[s]);
                        }
                        tri.Add(map[s]);
                    }
            }

            /// <summary>
            /// Normals and tangents are passed through as they are, and only the bounds are
            /// recalculated.
            /// </summary>
            public Mesh Mesh(string name)
            {
                var m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                m.SetVertices(v); m.SetNormals(n); m.SetTangents(t); m.SetUVs(0, uv);
                m.SetTriangles(tri, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
