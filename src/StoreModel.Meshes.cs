/*
 * Builds the store's extra meshes from an exported .obj frame. Figure arms and straw objects are
 * cut out of the frame into meshes of their own, colour bands are split out of a separate
 * *_bands.obj file, and a small ring disc can be generated. Objects reach these methods as names
 * paired with cumulative end offsets into the triangle index array, so object j covers corners
 * ends[j-1] up to ends[j]. Each cut builds its new mesh first and then rewrites the frame's
 * submesh 0 without the moved triangles. Figures are given a facing from their positions, falling
 * back to a count of the .obj's vertices around them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
namespace Calsato.Storehouse;

internal sealed partial class StoreModel {
    /// <summary>Cuts each figure's arm objects out of the frame into a mesh of their own, reposed from the vanilla pose
    /// where every part's kind is known, else left as carved.</summary>
    private void SplitArms(Mesh frame, List<Form> forms, List<int> ends, List<string> names) {
        static D3 D(Vector3 q) => new D3(q.x, q.y, q.z);
        var tris = frame.triangles;
        // Marks corner positions in the triangle index array, not vertex indices, so the frame can
        // later be filtered corner by corner.
        var cut = new bool[tris.Length];
        var verts = frame.vertices;
        var norms = frame.normals;
        var uvs = frame.uv;
        var missing = new List<string>();
        var carved = 0;
        var vanilla = MannequinBaker.Vanilla();
        var posed = new List<string>();
        for (var i = 0; i < forms.Count; i++) {
            var form = forms[i];
            var parts = new List<ArmPart>();
            var uv = new Dictionary<ArmPart, Vector2[]>();
            foreach (var name in form.ArmNames) {
                var j = names.IndexOf(name);
                if (j < 0) { missing.Add(name); continue; }
                // Object j starts where object j-1 ended; the first object starts at corner 0.
                var lo = j > 0 ? ends[j - 1] : 0;
                var part = new ArmPart { Name = name, P = new D3[ends[j] - lo], N = new D3[ends[j] - lo] };
                part.Kind = ArmPose.KindOf(name, !armPart.IsMatch(name), out part.Side);
                var t = new Vector2[ends[j] - lo];
                // Every corner is copied on its own, so a vertex shared by several triangles is
                // duplicated; a frame without normals or UVs gets up vectors and zero UVs.
                for (var k = lo; k < ends[j]; k++) {
                    cut[k] = true;
                    part.P[k - lo] = D(verts[tris[k]]);
                    part.N[k - lo] = D(norms.Length > 0 ? norms[tris[k]] : Vector3.up);
                    t[k - lo] = uvs.Length > 0 ? uvs[tris[k]] : Vector2.zero;
                }
                parts.Add(part);
                uv[part] = t;
            }
            // A figure none of whose arm objects are in the frame gets no arm mesh.
            if (parts.Count == 0) continue;
            List<ArmOut> outs;
            // Reposing needs both a vanilla pose and a known Kind (0 or more) for every part;
            // otherwise the parts keep their carved positions.
            if (vanilla != null && parts.All(p => p.Kind >= 0)) {
                outs = ArmPose.Repose(parts, D(form.Pos), form.Facing, form.Yaw, vanilla, out var how);
                posed.Add($"figure {i + 1}: {how}");
            } else outs = parts.Select(p => new ArmOut { From = p, P = p.P, N = p.N }).ToList();
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>();
            foreach (var part in outs) {
                var t = uv[part.From];
                // Output stays unindexed, three new vertices per triangle, so normals and UVs
                // follow each corner exactly.
                for (var f = 0; f + 2 < part.P.Length; f += 3) {
                    // Swapping the last two corners reverses the winding, which turns the face for
                    // a mirrored part.
                    foreach (var w in part.Flip ? new[] { f, f + 2, f + 1 } : new[] { f, f + 1, f + 2 }) {
                        v.Add(new Vector3((float)part.P[w].x, (float)part.P[w].y, (float)part.P[w].z));
                        n.Add(new Vector3((float)part.N[w].x, (float)part.N[w].y, (float)part.N[w].z));
                        u.Add(t[w]);
                    }
                }
            }
            var mesh = new Mesh { name = "storehouse_" + Key + "_arms" };
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, u);
            // Since every corner is its own vertex, the indices are simply 0, 1, 2 … n-1.
            mesh.SetTriangles(Enumerable.Range(0, v.Count).ToArray(), 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            form.Arms = mesh;
            carved += v.Count / 3;
        }
        // The frame is rewritten only when some triangles were carved, and it drops every corner
        // that was copied into an arm mesh.
        if (carved > 0) frame.SetTriangles(tris.Where((_, i) => !cut[i]).ToArray(), 0);
        Plugin.Log.LogInfo($"{Title}: {forms.Count(f => f.Arms)} figure(s)' carved arms and fists apart from the frame " +
            $"({carved} triangles)" + (missing.Count > 0 ? "; not in the frame, left as they are: " + string.Join(", ", missing) : "") +
            (posed.Count > 0 ? "; in the vanilla pose from " + vanilla.From + ":\n  " + string.Join("\n  ", posed) :
            vanilla == null ? "; as carved (no vanilla pose file)" : "") + ".");
    }

    /// <summary>
    /// Records, for each object whose name starts with "straw", the highest y of any vertex its
    /// faces use.
    /// </summary>
    private void ReadStraw(string obj) {
        var v = new List<float>();
        string cur = null;
        foreach (var line in File.ReadLines(obj)) {
            if (line.StartsWith("v ", StringComparison.Ordinal)) {
                var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // A vertex line without a y still adds an entry, so later face indices stay
                // aligned with the vertex count.
                v.Add(p.Length > 2 ? float.Parse(p[2], CultureInfo.InvariantCulture) : 0); // y is up in .obj files
            } else if (line.StartsWith("o ", StringComparison.Ordinal)) cur = line.Substring(2).Trim();
            else if (cur != null && cur.StartsWith("straw", StringComparison.OrdinalIgnoreCase) && line.StartsWith("f ", StringComparison.Ordinal)) {
                foreach (var c in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Skip(1)) {
                    var i = int.Parse(c.Split('/', StringSplitOptions.None)[0], CultureInfo.InvariantCulture);
                    // OBJ indices are 1-based, or negative counting back from the vertices read so
                    // far: with 10 read, -1 gives v[9].
                    var h = v[i > 0 ? i - 1 : v.Count + i];
                    StrawTops[cur] = StrawTops.TryGetValue(cur, out var t) ? Mathf.Max(t, h) : h;
                }
            }
        }
        if (StrawTops.Count > 0) Plugin.Log.LogInfo($"{Title}: {StrawTops.Count} straw object(s), never a support (tops " +
            $"{StrawTops.Values.Min():F3}-{StrawTops.Values.Max():F3} m).");
    }

    /// <summary>
    /// Returns the roughened straw mesh and removes its triangles from the frame, or returns null
    /// and leaves the frame as it is when no straw object was large enough.
    /// </summary>
    private Mesh SplitStraw(Mesh frame, int[] tris, List<int> ends, List<string> names) {
        var straw = new List<(string Name, int Lo, int Hi)>();
        for (var o = 0; o < names.Count; o++) if (names[o] != null && names[o].StartsWith("straw", StringComparison.OrdinalIgnoreCase))
            straw.Add((names[o], o > 0 ? ends[o - 1] : 0, ends[o]));
        var roughened = Roughen(frame.vertices, frame.uv, tris, straw, out var used);
        if (!roughened) return null;
        var all = frame.triangles;
        var kept = new List<int>(all.Length);
        // A triangle is dropped when the vertex at its first corner is among those the roughened
        // objects used.
        for (var k = 0; k + 2 < all.Length; k += 3) if (!used.Contains(all[k])) { kept.Add(all[k]); kept.Add(all[k + 1]); kept.Add(all[k + 2]); }
        frame.SetTriangles(kept, 0);
        return roughened;
    }

    /// <summary>
    /// Rebuilds each straw object with jittered vertices and splits its triangles into three shade
    /// submeshes; used collects the source vertex indices of the objects it took.
    /// </summary>
    private Mesh Roughen(Vector3[] v, Vector2[] uv, int[] tris, List<(string Name, int Lo, int Hi)> objects, out HashSet<int> used) {
        used = new HashSet<int>();
        var seed = 0;
        // The seed depends only on Key, so the same store roughens the same way every time: "ab"
        // gives 97, then 97*31+98 = 3105.
        foreach (var ch in Key) seed = (seed * 31 + ch) % 9973;
        var outVerts = new List<Vector3>();
        var outUv = new List<Vector2>();
        var group = new[] { new List<int>(), new List<int>(), new List<int>() };
        var moved = 0; var total = 0; var groups = 0;
        foreach (var (objName, objLo, objHi) in objects) {
            // this object's own vertices, welded across its face corners
            var index = new Dictionary<Vector3Int, int>();
            var origin = new List<Vector3>();
            var shortest = new List<float>();
            var welded = new int[objHi - objLo];
            for (var t = objLo; t < objHi; t++) {
                var q = v[tris[t]];
                // Corners closer than about 0.0001 units fall into one welded vertex, which joins
                // faces that were split by UV or normal seams.
                var key = Vector3Int.RoundToInt(q * 10000f);
                if (!index.TryGetValue(key, out var o)) { index[key] = o = origin.Count; origin.Add(q); shortest.Add(float.MaxValue); }
                welded[t - objLo] = o;
            }
            // Objects with fewer than 16 welded vertices are skipped and stay in the frame.
            if (origin.Count < 16) continue;
            groups++;
            total += origin.Count;
            for (var t = objLo; t < objHi; t++) used.Add(tris[t]);
            var edges = new Dictionary<(int, int), int>();
            for (var f = 0; f + 2 < welded.Length; f += 3) for (var k = 0; k < 3; k++) {
                var i = welded[f + k]; var j = welded[f + (k + 1) % 3];
                var edge = i < j ? (i, j) : (j, i);
                // The edge count shows which edges border only one face.
                edges[edge] = edges.TryGetValue(edge, out var c) ? c + 1 : 1;
                var l = Vector3.Distance(origin[i], origin[j]);
                // Each vertex keeps its shortest edge length so sideways shifts stay small
                // compared with the local mesh.
                shortest[i] = Mathf.Min(shortest[i], l); shortest[j] = Mathf.Min(shortest[j], l);
            }
            // vertices on an edge used by one face only are the rim and stay where they are
            var rim = new HashSet<int>();
            foreach (var kv in edges) if (kv.Value == 1) { rim.Add(kv.Key.Item1); rim.Add(kv.Key.Item2); }
            // A closed object (no single-face edges) is not moved at all, only shaded.
            var open = rim.Count > 0;
            var top = origin.Max(q => q.y);
            var drawn = new Vector3[origin.Count];
            for (var o = 0; o < origin.Count; o++) {
                var q = origin[o];
                drawn[o] = q;
                if (open && !rim.Contains(o)) {
                    var rise = 0.01f * Noise(q.x, q.z, 0.09f, seed, 0) + 0.006f * Noise(q.x, q.z, 0.035f, seed, 1) - 0.003f;
                    // The clamp keeps a vertex at most 0.018 below its original height and never
                    // above the object's top: y 1.0 with top 1.02 and rise -0.03 becomes 0.982.
                    drawn[o].y = Mathf.Clamp(q.y + rise, q.y - 0.018f, top);
                    // A fifth of the shortest edge limits how far a vertex slides in x and z.
                    var shift = 0.2f * shortest[o];
                    drawn[o].x += shift * Noise(q.x, q.z, 0.05f, seed, 2);
                    drawn[o].z += shift * Noise(q.x, q.z, 0.05f, seed, 3);
                    moved++;
                }
            }
            var surface = new Vector3[welded.Length];
            var centre = origin.Aggregate(Vector3.zero, (acc, q) => acc + q) / origin.Count;
            for (var e = 0; e + 2 < welded.Length; e += 3) {
                var at = open ? (drawn[welded[e]] + drawn[welded[e + 1]] + drawn[welded[e + 2]]) / 3f : centre;
                // For a closed object the point and seed are the same for every triangle, so the
                // whole object lands in one shade.
                var shade = 0.7f * Noise(at.x, at.z, 0.12f, seed, 4) + 0.3f * Jitter.Degrees(at, seed + (open ? e : groups), 1f);
                // Bands split at 0.3 and -0.05; for example, a shade of 0.1 goes to band 1
                // (submesh 1).
                var band = shade > 0.3f ? 2 : shade > -0.05f ? 1 : 0;
                for (var g = 0; g < 3; g++) {
                    surface[e + g] = drawn[welded[e + g]];
                    group[band].Add(outVerts.Count);
                    outVerts.Add(surface[e + g]);
                    // UVs come from the source vertex of each corner, or zero when the frame has
                    // too few UVs.
                    outUv.Add(uv.Length > tris[objLo + e + g] ? uv[tris[objLo + e + g]] : Vector2.zero);
                }
            }
            // Keeps the moved corners in triangle triples, the layout StrawHeight reads.
            StrawSurface[objName] = surface;
        }
        if (groups == 0) return null;
        var roughened = new Mesh { name = "storehouse_" + Key + "_straw" };
        if (outVerts.Count > 65000) roughened.indexFormat = IndexFormat.UInt32;
        roughened.SetVertices(outVerts);
        roughened.SetUVs(0, outUv);
        roughened.subMeshCount = 3;
        for (var s = 0; s < 3; s++) roughened.SetTriangles(group[s], s);
        // Because no vertex is shared, recalculated normals are per face, giving a faceted look.
        roughened.RecalculateNormals();
        roughened.RecalculateTangents();
        roughened.RecalculateBounds();
        // Stores the UV bounds of all straw corners.
        strawUv = Rect.MinMaxRect(outUv.Min(t => t.x), outUv.Min(t => t.y), outUv.Max(t => t.x), outUv.Max(t => t.y));
        Plugin.Log.LogInfo($"{Title}: straw roughened ({moved} of {total} vertices moved, {groups} object(s), {outVerts.Count / 3} triangles in three shades " +
            $"{group[0].Count / 3}/{group[1].Count / 3}/{group[2].Count / 3}), a part of its own, never solid.");
        return roughened;
    }

    /// <summary>
    /// Assigns each form a Facing of +1 or -1, marks those facing away from the majority direction
    /// as Back, and returns the front forms before the back ones; the list must not be empty.
    /// </summary>
    private static List<Form> OrderForms(List<Form> forms, string obj) {
        var near = forms.Min(f => f.Pos.z);
        var far = forms.Max(f => f.Pos.z);
        var mid = (near + far) / 2;
        // The .obj is scanned only when the forms are within 0.05 in z and at least one has no
        // Front.
        var open = !(far - near > 0.05f) && !forms.All(f => f.Front != 0) ? OpenSide(obj, mid) : 0;
        // An explicit Front wins; otherwise spread-out forms face away from the middle: z 0.0 and
        // 1.0 give mid 0.5, so they face -1 and +1.
        foreach (var f in forms) f.Facing = f.Front != 0 ? f.Front : far - near > 0.05f ? (f.Pos.z > mid ? 1 : -1) : open;
        // If any form faces +1, the +1 side counts as front and the -1 forms become Back.
        var faced = forms.Any(f => f.Facing > 0) ? 1 : -1;
        foreach (var f in forms) f.Back = f.Facing != faced;
        // Within each group, forms facing +1 run by descending x and forms facing -1 by ascending
        // x.
        return forms.Where(f => !f.Back).Concat(forms.Where(f => f.Back)).Select((f, i) => (f, i))
            .OrderBy(x => x.f.Back).ThenBy(x => -x.f.Facing * x.f.Pos.x).Select(x => x.f).ToList();
    }

    /// <summary>
    /// Counts .obj vertices above y 0.3 more than 0.2 in front of or behind the figures' z and
    /// picks the side with fewer; a tie returns -1.
    /// </summary>
    private static int OpenSide(string obj, float figureZ) {
        int front = 0, behind = 0;
        foreach (var line in File.ReadLines(obj)) {
            if (!line.StartsWith("v ", StringComparison.Ordinal)) continue;
            var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 4) continue;
            var y = float.Parse(p[2], CultureInfo.InvariantCulture);
            var z = float.Parse(p[3], CultureInfo.InvariantCulture);
            if (y <= .3f) continue;
            if (z > figureZ + .2f) front++; else if (z < figureZ - .2f) behind++;
        }
        return front < behind ? 1 : -1;
    }

    private void LoadBands(string folder) {
        string master = null;
        // Only the first matching file returned by GetFiles is used.
        foreach (var f in Directory.GetFiles(folder, "*_bands.obj")) { master = f; break; }
        if (master == null) return;
        var groups = new List<int>();
        var mesh = ObjMesh.Load(master, true, groups, null);
        if (mesh == null) return;
        // Object names are taken in file order and paired by position with the group ends
        // ObjMesh.Load filled in.
        var names = File.ReadLines(master).Where(l => l.StartsWith("o ", StringComparison.Ordinal)).Select(l => l.Substring(2).Trim()).ToList();
        var tris = mesh.triangles;
        var start = 0;
        for (var o = 0; o < groups.Count && o < names.Count; o++) {
            var m = Regex.Match(names[o], @"band_g(\d+)$");
            // Objects not named band_gN, and groups with no triangles, are skipped but still move
            // the start offset.
            if (!m.Success || groups[o] <= start) { start = groups[o]; continue; }
            var band = new Mesh { name = "storehouse_" + names[o], indexFormat = mesh.indexFormat };
            // Each band keeps all of the master's vertices and only its own triangles.
            band.SetVertices(mesh.vertices); band.SetNormals(mesh.normals); band.SetUVs(0, mesh.uv);
            band.SetTriangles(tris.Skip(start).Take(groups[o] - start).ToArray(), 0);
            band.RecalculateBounds();
            // The number after band_g is the key, so a repeated number overwrites the earlier
            // band.
            Bands[int.Parse(m.Groups[1].Value)] = band;
            start = groups[o];
        }
        // The bands hold their own vertex data, so the master mesh can be destroyed.
        UnityEngine.Object.Destroy(mesh);
        Plugin.Log.LogInfo($"{Title}: {Bands.Count} colour band(s) from {Path.GetFileName(master)}.");
    }

    /// <summary>
    /// Value noise over a grid with cells of size cell in x and z, whose corner values come from
    /// Jitter.Degrees keyed by seed and layer, blended smoothly between corners.
    /// </summary>
    private static float Noise(float x, float z, float cell, int seed, int layer) {
        float L(int i, int k) => Jitter.Degrees(new Vector3(i * 0.1f, seed * 0.1f, k * 0.1f), layer, 1f);
        float gx = x / cell, gz = z / cell;
        var ix = Mathf.FloorToInt(gx); var iz = Mathf.FloorToInt(gz);
        float fx = gx - ix, fz = gz - iz;
        // Smoothstep 3f²-2f³ eases the blend: x 0.135 with cell 0.09 gives gx 1.5, ix 1 and a
        // weight of 0.5.
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        return Mathf.Lerp(Mathf.Lerp(L(ix, iz), L(ix + 1, iz), fx), Mathf.Lerp(L(ix, iz + 1), L(ix + 1, iz + 1), fx), fz);
    }

    /// <summary>
    /// Builds a disc of radius 1 with 37 vertices: a centre point and three 12-point rings, the
    /// outer ring dipping slightly below zero.
    /// </summary>
    private static Mesh Ring(Rect uvs, string name) {
        const int points = 12;
        var radius = new[] { .5f, .75f, 1f };
        var height = new[] { .002f, .004f, -.003f };
        var v = new List<Vector3> { new(0, .001f, 0) };
        for (var ring = 0; ring < 3; ring++) for (var k = 0; k < points; k++)
            v.Add(new Vector3(radius[ring] * Mathf.Cos(k * 2f * Mathf.PI / points), height[ring], radius[ring] * Mathf.Sin(k * 2f * Mathf.PI / points)));
        var tris = new List<int>();
        // Each step adds a fan triangle to the inner ring and two quads across the two gaps
        // between rings, 60 triangles in all.
        for (var k = 0; k < points; k++) {
            var kn = (k + 1) % points;
            tris.AddRange(new[] { 0, 1 + kn, 1 + k });
            for (var ring = 0; ring < 2; ring++) {
                var a = 1 + ring * points + k;
                var b = 1 + ring * points + kn;
                tris.AddRange(new[] { a, b, b + points, a, b + points, a + points });
            }
        }
        var m = new Mesh { name = name };
        m.SetVertices(v);
        // Maps x and z onto the rect around its centre, so the radius-1 rim spans half the rect's
        // width and height.
        m.SetUVs(0, v.Select(q => new Vector2(uvs.center.x + q.x * uvs.width * .25f, uvs.center.y + q.z * uvs.height * .25f)).ToList());
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateTangents();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>The highest point of the straw surface above a spot, or NaN where no triangle covers it.</summary>
    public static float StrawHeight(Vector3[] surface, float x, float z) {
        // Remains NaN unless some triangle covers the point.
        var best = float.NaN;
        for (var t = 0; t + 2 < surface.Length; t += 3) {
            var a = surface[t]; var b = surface[t + 1]; var c = surface[t + 2];
            // The triangle's signed area in the xz plane; triangles seen edge-on from above give
            // zero and are skipped.
            var d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(d) < 1e-9f) continue;
            var u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
            var w = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            var s = 1 - u - w;
            // A small negative tolerance lets points exactly on a shared edge hit at least one
            // triangle.
            if (u < -1e-4f || w < -1e-4f || s < -1e-4f) continue;
            var h = u * a.y + w * b.y + s * c.y;
            // Where triangles overlap, the highest interpolated height is kept.
            if (float.IsNaN(best) || h > best) best = h;
        }
        return best;
    }
}
