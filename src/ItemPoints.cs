/*
 * Caches a sampled set of model-space vertex positions for each item prefab, in memory and in a
 * binary file under the BepInEx cache path. Get loads the file on its first call, returns a stored
 * row when the mesh key and bounds still match, and otherwise reads the vertices, samples them
 * with Sample and stores the result. Vertices reads readable meshes directly and all others back
 * from the GPU through Gpu. Load hooks Save to application quit; Save writes the table to a
 * temporary file and then moves it into place. Release saves, unhooks and drops the table, so the
 * next Get loads again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;

namespace Calsato.Storehouse {

    /// The points of each item's model, read once and kept in a cache file between sessions.
    internal static class ItemPoints {
        /// <summary>
        /// Sample never returns more than this many points, which keeps each row's count within the
        /// ushort that Save writes and Load reads.
        /// </summary>
        public const int Max = 600;
        private const string Magic = "SHPC1";
        /// <summary>
        /// Prefab name to mesh key, bounds min, bounds max and sampled points; null until the first
        /// Get and again after Release.
        /// </summary>
        private static Dictionary<string, ValueTuple<string, Vector3, Vector3, Vector3[]>> rows;
        /// <summary>
        /// Set when Get stores a row, and cleared only after Save has moved a complete file into
        /// place.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// Real time of the last Save call, set even when nothing was written; Get uses it to save
        /// at most once per ten seconds.
        /// </summary>
        private static float lastSave;
        /// <summary>
        /// Kept so that Release removes the same delegate that Load added.
        /// </summary>
        private static Action onQuit;

        /// Where the points are kept between sessions.
        private static string CacheFile {
            get { return Path.Combine(Paths.CachePath, "Storehouse-item-points.bin"); }
        }

        /// The sampled points of a model, read once and kept while its meshes and bounds stay the
        /// same, or null where they cannot be read.
        public static Vector3[] Get(string prefab, IReadOnlyList<ItemVisual.Part> parts, Bounds box) {
            // When headless or without async readback support, every model gets null, even one
            // whose mesh is readable.
            if (prefab == null || Plugin.Headless || !SystemInfo.supportsAsyncGPUReadback) {
                return null;
            }
            if (rows == null) {
                Load();
            }
            string key = Key(parts);
            ValueTuple<string, Vector3, Vector3, Vector3[]> row;
            // A row is reused only when the key is unchanged and both box corners are within
            // 0.0001 on each axis; otherwise the model is measured again and the row is
            // overwritten.
            if (rows.TryGetValue(prefab, out row) && row.Item1 == key && Near(row.Item2, box.min) && Near(row.Item3, box.max)) {
                return row.Item4;
            }
            Stopwatch sw = Stopwatch.StartNew();
            string why;
            List<Vector3> all = Vertices(parts, out why);
            // Failures are not stored, so a model that cannot be read is tried again on every
            // call.
            if (all == null || all.Count == 0) {
                Plugin.Log.LogWarning("Item points: '" + prefab + "' not read from the GPU (" + (why ?? "no vertices") +
                    "); measured by the table or its box.");
                return null;
            }
            Vector3[] points = Sample(all);
            rows[prefab] = new ValueTuple<string, Vector3, Vector3, Vector3[]>(key, box.min, box.max, points);
            dirty = true;
            Plugin.Log.LogInfo(string.Format("Item points: '{0}' read from the GPU, {1} vertices, {2} points kept, in {3} ms.",
                    prefab, all.Count, points.Length, sw.ElapsedMilliseconds));
            // Ten seconds after the last save, a new row triggers a write; rows added sooner wait
            // for a later Get, Release or quit.
            if (Time.realtimeSinceStartup - lastSave > 10f) {
                Save();
            }
            return points;
        }

        /// Mesh names and vertex counts: a model changes with its assets and nothing else.
        private static string Key(IReadOnlyList<ItemVisual.Part> parts) {
            // Two parts, mesh "A" with 120 vertices and a part with no mesh, give the key
            // "A:120|-".
            return string.Join("|", parts.Select((ItemVisual.Part p) => {
    return p.Mesh ? string.Format(
            "{0}:{1}", p.Mesh.name, p.Mesh.vertexCount) : "-";
}));
        }

        private static bool Near(Vector3 a, Vector3 b) {
            // Each axis is compared separately against a tolerance of 0.0001.
            return Mathf.Abs(a.x - b.x) <= 0.0001f && Mathf.Abs(a.y - b.y) <= 0.0001f && Mathf.Abs(a.z - b.z) <= 0.0001f;
        }

        /// Every vertex of a model in its own space, its parts placed by their own matrices: the
        /// reading is whole or not at all, a model half read fits nothing half right.
        public static List<Vector3> Vertices(IReadOnlyList<ItemVisual.Part> parts, out string why) {
            why = null;
            List<Vector3> all = new List<Vector3>();
            foreach (ItemVisual.Part part in parts) {
                if (part.Mesh) {
                    // Readable meshes give their CPU copy; others are read back from the GPU, and
                    // that reason is prefixed with the mesh name below.
                    Vector3[] vs = part.Readable ? part.Mesh.vertices : Gpu(part.Mesh, out why);
                    if (vs == null) {
                        why = part.Mesh.name + ": " + why;
                        return null;
                    }
                    foreach (Vector3 v in vs) {
                        // MultiplyPoint3x4 applies the part's matrix without its projective row,
                        // placing every vertex in the model's own space.
                        all.Add(part.M.MultiplyPoint3x4(v));
                    }
                }
            }
            return all;
        }

        /// Positions read back from the GPU for a mesh that keeps no readable copy, as 32 or 16
        /// bit floats.
        private static Vector3[] Gpu(Mesh mesh, out string why) {
            why = null;
            const VertexAttribute Position = VertexAttribute.Position;
            if (!mesh.HasVertexAttribute(Position)) {
                why = "no positions";
                return null;
            }
            VertexAttributeFormat format = mesh.GetVertexAttributeFormat(Position);
            if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16) {
                why = string.Format("positions as {0}", format);
                return null;
            }
            int stream = mesh.GetVertexAttributeStream(Position);
            int offset = mesh.GetVertexAttributeOffset(Position);
            int stride = mesh.GetVertexBufferStride(stream);
            int count = mesh.vertexCount;
            byte[] bytes;
            // The using block disposes the buffer, so its data is copied out with ToArray before
            // the block ends.
            using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream)) {
                if (buffer == null) {
                    why = "no vertex buffer";
                    return null;
                }
                AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(buffer);
                // This blocks the calling thread until the GPU copy finishes, so Get can return
                // its points in the same call.
                request.WaitForCompletion();
                if (request.hasError) {
                    why = "the GPU read-back failed";
                    return null;
                }
                bytes = request.GetData<byte>().ToArray();
            }
            int size = format == VertexAttributeFormat.Float32 ? 4 : 2;
            // The last vertex starts at (count-1)*stride+offset and needs three components; for
            // 100 Float32 vertices with stride 32 and offset 0, at least 99*32+12 = 3180 bytes are
            // required.
            if (count == 0 || bytes.Length < (count - 1) * stride + offset + 3 * size) {
                why = string.Format("{0} bytes for {1} vertices of {2}", bytes.Length, count, stride);
                return null;
            }
            Vector3[] positions = new Vector3[count];
            for (int i = 0; i < count; i++) {
                // The three components sit next to each other, 4 or 2 bytes apart, from the
                // attribute offset within each vertex.
                int at = i * stride + offset;
                positions[i] =
                        format == VertexAttributeFormat.Float32 ? new Vector3(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4), BitConverter.ToSingle(bytes, at + 8))
                    : new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at)), Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at + 2)),
            Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at + 4)));
            }
            return positions;
        }

        /// <summary>
        /// Three axes, six face diagonals and four body diagonals; together they give at most 26
        /// extreme indices. The vectors are not normalized, which does not change which point is
        /// extreme.
        /// </summary>
        private static readonly Vector3[] Directions = new Vector3[] {new Vector3(1f, 0f, 0f),
                                                                       new Vector3(0f, 1f, 0f),
                                                                       new Vector3(0f, 0f, 1f),
                                                                       new Vector3(1f, 1f, 0f),
                                                                       new Vector3(1f, -1f, 0f),
                                                                       new Vector3(1f, 0f, 1f),
                                                                       new Vector3(1f, 0f, -1f),
                                                                       new Vector3(0f, 1f, 1f),
                                                                       new Vector3(0f, 1f, -1f),
                                                                       new Vector3(1f, 1f, 1f), new Vector3(1f, 1f, -1f), new Vector3(1f, -1f, 1f), new Vector3(-1f, 1f, 1f)};

        /// Every distinct point of a model, up to the cap: past it, the extremes along a few
        /// directions are kept first, since they decide whether a model fits, and the rest at an
        /// even stride.
        private static Vector3[] Sample(List<Vector3> all) {
            // Positions are rounded to 0.0001 to drop duplicates, which happens only above the
            // cap; smaller models keep their duplicates.
            if (all.Count > Max) {
                HashSet<ValueTuple<int, int, int>> seen = new HashSet<ValueTuple<int, int, int>>();
                all = all.Where((Vector3 p) => {
    return seen.Add(new ValueTuple<int, int, int>(
                        Mathf.RoundToInt(p.x * 10000f), Mathf.RoundToInt(p.y * 10000f), Mathf.RoundToInt(p.z * 10000f)));
}).ToList();
            }
            if (all.Count <= Max) {
                return all.ToArray();
            }
            SortedSet<int> keep = new SortedSet<int>();
            Vector3[] v = Directions;
            for (int j = 0; j < v.Length; j++) {
                Vector3 dir = v[j];
                int low = 0;
                int high = 0;
                float lo = float.MaxValue;
                float hi = float.MinValue;
                // The comparisons are strict, so on a tie the first index is kept.
                for (int i = 0; i < all.Count; i++) {
                    float d = Vector3.Dot(all[i], dir);
                    if (d < lo) {
                        lo = d;
                        low = i;
                    }
                    if (d > hi) {
                        hi = d;
                        high = i;
                    }
                }
                keep.Add(low);
                keep.Add(high);
            }
            // The extremes are added first, so the even stride fills only what is left of the cap.
            int left = Max - keep.Count;
            for (int k = 0; k < left && keep.Count < Max; k++) {
                // For 1000 points and 20 extremes, left is 580 and indices 0, 1, 3 and so on are
                // taken; long avoids overflow, and an index that is already kept adds nothing, so
                // the result can fall short of Max.
                keep.Add((int)(((long)k * all.Count) / left));
            }
            // The SortedSet returns the kept points in their original order.
            return keep.Select((int i) => all[i])
                .ToArray();
        }

        private static void Load() {
            rows = new Dictionary<string, ValueTuple<string, Vector3, Vector3, Vector3[]>>(
                StringComparer.Ordinal);
            // The quit handler is added before the file checks, so new rows are saved even when no
            // file exists yet.
            onQuit = Save;
            Application.quitting += onQuit;
            string file = CacheFile;
            if (!File.Exists(file)) {
                return;
            }
            try {
                using (BinaryReader br = new BinaryReader(File.OpenRead(file))) {
                    // The header is read with the reader's default UTF-8 encoding, which matches
                    // the char array that Save writes.
                    if (new string(br.ReadChars(Magic.Length)) != Magic) {
                        Plugin.Log.LogWarning("Item points: " + file + " is not an item points cache; measured again.");
                        return;
                    }
                    int n = br.ReadInt32();
                    for (int i = 0; i < n; i++) {
                        string prefab = br.ReadString();
                        string key = br.ReadString();
                        Vector3 min = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        Vector3 max = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        // Rows with no points are skipped.
                        Vector3[] points = new Vector3[br.ReadUInt16()];
                        for (int j = 0; j < points.Length; j++) {
                            points[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        }
                        if (points.Length != 0) {
                            rows[prefab] = new ValueTuple<string, Vector3, Vector3, Vector3[]>(key, min, max, points);
                        }
                    }
                    Plugin.Log.LogInfo($"Item points: {rows.Count} item shape(s) from {file}.");
                }
            } catch (Exception e) {
                // Any read error discards every row, including those already read, so a damaged
                // file is measured again in full.
                rows.Clear();
                Plugin.Log.LogWarning("Item points: " + file + " unreadable (" + e.Message + "); measured again.");
            }
        }

        private static void Save() {
            // The timestamp is updated before the dirty check, so a call that writes nothing still
            // resets the ten-second wait in Get.
            lastSave = Time.realtimeSinceStartup;
            if (!dirty || rows == null) {
                return;
            }
            string file = CacheFile;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writing to a temporary file and then replacing the old one means a failed write
                // leaves the previous file as it was.
                using (BinaryWriter bw = new BinaryWriter(File.Create(file + ".tmp"))) {
                    bw.Write(Magic.ToCharArray());
                    bw.Write(rows.Count);
                    foreach (KeyValuePair<string, ValueTuple<string, Vector3, Vector3, Vector3[]>> kv in rows) {
                        bw.Write(kv.Key);
                        bw.Write(kv.Value.Item1);
                        foreach (Vector3 c in new Vector3[] { kv.Value.Item2, kv.Value.Item3 }) {
                            bw.Write(c.x);
                            bw.Write(c.y);
                            bw.Write(c.z);
                        }
                        // The count is written as a ushort; Max keeps it within range.
                        bw.Write((ushort)kv.Value.Item4.Length);
                        foreach (Vector3 p in kv.Value.Item4) {
                            bw.Write(p.x);
                            bw.Write(p.y);
                            bw.Write(p.z);
                        }
                    }
                }
                if (File.Exists(file)) {
                    File.Delete(file);
                }
                File.Move(file + ".tmp", file);
                // The flag stays set after a failure, so the next Save writes again.
                dirty = false;
            } catch (Exception e) {
                Plugin.Log.LogWarning("Item points: could not write " + file + " (" + e.Message + "); measured again next time.");
            }
        }

        public static void Release() {
            // Saving before unhooking writes any pending rows, and clearing rows makes the next
            // Get call Load, which adds the quit handler again.
            Save();
            if (onQuit != null) {
                Application.quitting -= onQuit;
            }
            onQuit = null;
            rows = null;
        }
    }
}
