using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>
/// Hemp cord for hung pieces. One strand runs down through the pieces, and a loop goes around the top
/// of each. Both are added to the caller's material groups for combining. The material is a wood
/// chest's, untextured and tinted hemp brown.
/// </summary>
internal static class Cord
{
    private static Mesh? ring, strand;
    private static Material? hemp;

    /// <summary>
    /// Adds one strand plus one loop per piece to the hemp group. An empty list adds nothing.
    /// </summary>
    public static void Tie(List<Bounds> pieces, Dictionary<Material, List<CombineInstance>> groups)
    {
        if (pieces.Count == 0) return;
        Make();
        // If the chest material could not be found, no cord is added.
        if (!hemp) return;
        if (!groups.TryGetValue(hemp, out List<CombineInstance>? list)) groups[hemp] = list = new List<CombineInstance>();
        Vector3 centre = Vector3.zero;
        // lowestCentre is the lowest piece centre and highestTop is the highest piece top. For example,
        // centres at 0.2 and 0.5 with tops at 0.3 and 0.6 give a leash of 0.6 + 0.12 - 0.2 = 0.52.
        float highestTop = float.MinValue, lowestCentre = float.MaxValue;
        foreach (Bounds b in pieces) { centre += b.center; highestTop = Mathf.Max(highestTop, b.max.y); lowestCentre = Mathf.Min(lowestCentre, b.center.y); }
        centre /= pieces.Count;

        float leash = highestTop + 0.12f - lowestCentre;
        // Box is a unit cube centred on the origin, so centring it at lowestCentre + leash/2 spans exactly
        // from lowestCentre to lowestCentre + leash, with a 9 mm section.
        list.Add(new CombineInstance { mesh = strand!, transform = Matrix4x4.TRS(new Vector3(centre.x, lowestCentre + leash / 2f, centre.z), Quaternion.identity, new Vector3(0.009f, leash, 0.009f)) });
        foreach (Bounds b in pieces)
        {
            // The radius is 35% of the smaller footprint side plus 3 mm. A piece 0.1 across gives
            // 0.038, with the inner wall at 0.8 of that.
            float r = 0.5f * Mathf.Min(b.size.x, b.size.z) * 0.7f + 0.003f;
            // The loop sits 5 cm below the top, or at 15% of the height for short pieces.
            Vector3 p = new Vector3(b.center.x, b.max.y - Mathf.Min(0.05f, b.size.y * 0.15f), b.center.z);
            list.Add(new CombineInstance { mesh = ring!, transform = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(r, 0.011f, r)) });
        }
    }

    private static void Make()
    {
        // Built once. If no basis material is found, this is tried again on the next Tie.
        if (hemp && ring && strand) return;
        GameObject? chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
        Material? basis = chest?.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
            .FirstOrDefault(m => m && m.HasProperty("_MainTex") && !m.name.Contains("snow"));
        if (!basis) return;

        hemp = new Material(basis) { name = "storehouse_cord" };
        // A white texture leaves the tint alone to give the colour.
        hemp.SetTexture("_MainTex", Texture2D.whiteTexture);
        foreach (string p in hemp.GetTexturePropertyNames())
            if (p != "_MainTex" && hemp.GetTexture(p) && (p.Contains("Bump") || p.Contains("Normal") || p.Contains("Metal")))
                hemp.SetTexture(p, null);
        hemp.DisableKeyword("_NORMALMAP");
        if (hemp.HasProperty("_Color")) hemp.color = new Color(0.4f, 0.32f, 0.21f);

        strand = Box();
        ring = Loop(8, 0.8f);
    }

    private static Mesh Box()
    {
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
        void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        float h = 0.5f;
        Q(new Vector3(-h, -h, -h), new Vector3(-h, h, -h), new Vector3(h, h, -h), new Vector3(h, -h, -h));
        Q(new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h), new Vector3(-h, -h, h));
        Q(new Vector3(-h, -h, h), new Vector3(-h, h, h), new Vector3(-h, h, -h), new Vector3(-h, -h, -h));
        Q(new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(h, h, h), new Vector3(h, -h, h));
        Q(new Vector3(-h, h, -h), new Vector3(-h, h, h), new Vector3(h, h, h), new Vector3(h, h, -h));
        Q(new Vector3(-h, -h, h), new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, -h, h));
        return Finish("storehouse_cord_strand", v, t);
    }

    /// <summary>A hollow regular n-gon prism, radius 1, height 1: a hoop that passes around a footprint.</summary>
    private static Mesh Loop(int n, float inner)
    {
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
        void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        for (int i = 0; i < n; i++)
        {
            // For n = 8, each segment spans 45 degrees.
            float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
            Vector3 o0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), o1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
            Vector3 top = Vector3.up * 0.5f;
            // Four quads make each segment: the outer wall, the inner wall at radius inner, the
            // top ring and the bottom ring.
            Q(o0 - top, o0 + top, o1 + top, o1 - top);
            Q(o1 * inner - top, o1 * inner + top, o0 * inner + top, o0 * inner - top);
            Q(o0 + top, o0 * inner + top, o1 * inner + top, o1 + top);
            Q(o1 - top, o1 * inner - top, o0 * inner - top, o0 - top);
        }
        return Finish("storehouse_cord_loop", v, t);
    }

    private static Mesh Finish(string name, List<Vector3> v, List<int> t)
    {
        Mesh m = new Mesh { name = name };
        // All UVs are zero, so every vertex samples the plain white texture and no layout is
        // needed.
        m.SetVertices(v); m.SetUVs(0, v.Select(_ => Vector2.zero).ToList()); m.SetTriangles(t, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
