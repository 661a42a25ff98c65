/*
 * Reads an .obj file line by line: v, vt and vn lines fill lookup lists, and each f line maps its
 * corners to output vertices and appends fan triangles. All faces land in one triangle list of a
 * single-submesh Mesh, and o lines only mark where each object's indices end. A missing file gives
 * null; a file without faces or any parse error is logged and also gives null.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse;

/// <summary>Reads a Wavefront .obj into a Unity mesh. Faces are fan-triangulated, so n-gons survive.
/// Normals follow the file when every corner has one, else they are recalculated.</summary>
internal static class ObjMesh
{
    /// <summary>flipX mirrors the shape along X (positions, normals and winding).
    /// When objectEnds is given, the triangle index count at the end of each "o" object is appended to it,
    /// and the object's name to objectNames.</summary>
    public static Mesh Load(string path, bool flipX = true, List<int> objectEnds = null, List<string> objectNames = null)
    {
        if (!File.Exists(path)) return null;
        // A bad number or an out-of-range index throws inside this block and is reported by the
        // catch instead of escaping.
        try
        {
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var vOut = new List<Vector3>();
            var uvOut = new List<Vector2>();
            var nOut = new List<Vector3>();
            var tris = new List<int>();
            // Each distinct (position, uv, normal) triple becomes one output vertex, so shared
            // corners are reused, while a position seen with two uvs or normals is split into two
            // vertices.
            var corners = new Dictionary<(int, int, int), int>();
            // A single corner without a normal index clears this, and then the whole mesh gets
            // recalculated normals.
            bool hasNormals = true;
            var ic = CultureInfo.InvariantCulture;
            var face = new List<int>();
            string objName = null;

            foreach (string ln in File.ReadLines(path))
            {
                string l = ln.Trim();
                if (l.Length < 2 || l[0] == '#') continue;
                // Null separators split on any whitespace.
                string[] p = l.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    // A .obj without o lines is one object for the whole file
                    case "o":
                        // The running index count closes the previous object, e.g. objects with 12
                        // and 30 indices give ends 12 and 42. An object without faces adds
                        // nothing, and faces before the first o line are recorded under a null
                        // name.
                        if (objectEnds != null && tris.Count > 0 && (objectEnds.Count == 0 || objectEnds[objectEnds.Count - 1] != tris.Count)) { objectEnds.Add(tris.Count); objectNames?.Add(objName); }
                        objName = l.Substring(1).Trim();
                        break;
                    case "v":
                        positions.Add(new Vector3(float.Parse(p[1], ic), float.Parse(p[2], ic), float.Parse(p[3], ic)));
                        break;
                    case "vt":
                        // A vt with only u gets v = 0.
                        uvs.Add(new Vector2(float.Parse(p[1], ic), p.Length > 2 ? float.Parse(p[2], ic) : 0f));
                        break;
                    case "vn":
                        normals.Add(new Vector3(float.Parse(p[1], ic), float.Parse(p[2], ic), float.Parse(p[3], ic)));
                        break;
                    case "f":
                        face.Clear();
                        for (int i = 1; i < p.Length; i++)   // corners are pos[/uv[/normal]]
                        {
                            string[] parts = p[i].Split('/');
                            // Indices resolve against the counts read so far, so negative ones
                            // refer to elements defined above this face.
                            int v = Idx(parts[0], positions.Count);
                            // In "1//3" the uv part is empty, so t is -1 and the vertex gets uv
                            // (0, 0).
                            int t = parts.Length > 1 && parts[1].Length > 0 ? Idx(parts[1], uvs.Count) : -1;
                            int n = parts.Length > 2 && parts[2].Length > 0 ? Idx(parts[2], normals.Count) : -1;
                            if (n < 0) hasNormals = false;
                            if (!corners.TryGetValue((v, t, n), out int ov))
                            {
                                ov = vOut.Count;
                                corners[(v, t, n)] = ov;
                                // The normal is mirrored along with the position.
                                Vector3 pos = positions[v], nrm = n >= 0 ? normals[n] : Vector3.up;
                                if (flipX) { pos.x = -pos.x; nrm.x = -nrm.x; }
                                vOut.Add(pos);
                                uvOut.Add(t >= 0 ? uvs[t] : Vector2.zero);
                                nOut.Add(nrm);
                            }
                            face.Add(ov);
                        }
                        // Quad a b c d gives (a,b,c) and (a,c,d); with flipX they become (a,c,b)
                        // and (a,d,c), since mirroring X would otherwise turn faces inside out.
                        // Faces with fewer than three corners add nothing.
                        for (int i = 1; i + 1 < face.Count; i++)   // fan-triangulate
                            if (flipX) { tris.Add(face[0]); tris.Add(face[i + 1]); tris.Add(face[i]); }   // mirrored winding
                            else { tris.Add(face[0]); tris.Add(face[i]); tris.Add(face[i + 1]); }
                        break;
                }
            }
            if (tris.Count == 0) { Plugin.Log.LogWarning($"{path}: no faces."); return null; }
            // This closes the last object, so when objectEnds is given its final entry is always
            // tris.Count.
            if (objectEnds != null && (objectEnds.Count == 0 || objectEnds[objectEnds.Count - 1] != tris.Count)) { objectEnds.Add(tris.Count); objectNames?.Add(objName); }

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit.
            if (vOut.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vOut);
            mesh.SetUVs(0, uvOut);
            mesh.SetTriangles(tris, 0);
            if (hasNormals) mesh.SetNormals(nOut); else mesh.RecalculateNormals();
            // Tangents are derived from the normals and uvs, so they are computed after both are
            // set.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"{path}: could not read ({ex.Message}).");
            return null;
        }
    }

    private static int Idx(string s, int count)     // obj indices are 1-based, negative counts from the end
    {
        int i = int.Parse(s, CultureInfo.InvariantCulture);
        // "3" gives 2, and "-1" with 10 elements read gives 9, the last one.
        return i >= 0 ? i - 1 : count + i;
    }
}
