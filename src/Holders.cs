/*
 * Adds a peg and a collar box at every contact point to per-material combine lists, so they can be
 * merged with a frame. The meshes and a darker collar shade are made once per model and kept until
 * its version changes. Both meshes carry one UV taken from the frame mesh, so they show the
 * frame's wood colour.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse {

/// Pegs with collars at each contact point on a frame, painted with the frame's own wood.
internal static class Holders {

	/// <summary>
	/// An entry is rebuilt when the model's Version differs or its peg mesh was destroyed.
	/// </summary>
	private static readonly Dictionary<StoreModel, Made> made = new Dictionary<StoreModel, Made>();
	private sealed class Made { public int Version; public Mesh Peg, Collar; public Material Wood, Dark; }

	/// <summary>
	/// Returns the number of contacts added. Without a frame mesh and material it adds nothing and
	/// returns 0.
	/// </summary>
	public static int Add(StoreModel model, Vector3[] contacts, Dictionary<Material, List<CombineInstance>> groups) {
		if (!model.FrameMat || !model.Frame) return 0;
		if (!made.TryGetValue(model, out Made entry) || entry.Version != model.Version || !entry.Peg) {
			// The entry being replaced gives up its own meshes and shade; the wood is the model's.
			if (entry != null) foreach (Object o in new Object[] { entry.Peg, entry.Collar, entry.Dark }) if (o) Object.Destroy(o);
			Vector2 uv = WoodUv(model.Frame);
			made[model] = entry = new Made { Version = model.Version,
				Peg = Box("storehouse_peg", uv), Collar = Box("storehouse_collar", uv),
				Wood = model.FrameMat, Dark = Atlas.Shade(model.FrameMat, 0.35f, "storehouse_" + model.Key + "_collar") };
			Plugin.Log.LogInfo($"{model.Title}: holders in the frame's wood (atlas {uv.x:F3}, {uv.y:F3}).");
		}
		// Lists already in groups are appended to, not replaced, so earlier parts keep their
		// instances.
		if (!groups.TryGetValue(entry.Wood, out List<CombineInstance> peg)) groups[entry.Wood] = peg = new List<CombineInstance>();
		if (!groups.TryGetValue(entry.Dark, out List<CombineInstance> col)) groups[entry.Dark] = col = new List<CombineInstance>();
		foreach (Vector3 c in contacts) {
			peg.Add(new CombineInstance { mesh = entry.Peg, transform = Matrix4x4.TRS(
				c + new Vector3(0f, -0.0135f, 0f), Quaternion.identity, new Vector3(0.025f, 0.025f, 0.06f)) });
			col.Add(new CombineInstance { mesh = entry.Collar, transform = Matrix4x4.TRS(
				c + new Vector3(0f, -0.0018f, 0f), Quaternion.identity, new Vector3(0.035f, 0.003f, 0.035f)) });
		}
		return contacts.Length;
	}

	/// <summary>
	/// Takes the centroid UV of the largest triangle, compared by squared cross product, so the
	/// sample sits inside a broad face. Falls back to (0.5, 0.5) when UVs are missing or mismatched
	/// or there is no triangle.
	/// </summary>
	private static Vector2 WoodUv(Mesh frame) {
		Vector3[] vs = frame.vertices;
		Vector2[] uv = frame.uv;
		int[] t = frame.triangles;
		float best = -1f;
		Vector2 at = new Vector2(0.5f, 0.5f);
		if (uv == null || uv.Length != vs.Length) return at;
		for (int i = 0; i + 2 < t.Length; i += 3) {
			float size = Vector3.Cross(vs[t[i + 1]] - vs[t[i]], vs[t[i + 2]] - vs[t[i]]).sqrMagnitude;
			if (size <= best) continue;
			best = size;
			at = (uv[t[i]] + uv[t[i + 1]] + uv[t[i + 2]]) / 3f;
		}
		return at;
	}

	/// <summary>
	/// Builds a unit cube from -0.5 to 0.5 with four unshared vertices per face for flat normals,
	/// every vertex at the same UV.
	/// </summary>
	private static Mesh Box(string name, Vector2 uv) {
		List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
		List<int> t = new List<int>();
		foreach (Vector3 f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) {
			// Top and bottom faces cross with forward, since up crossed with up is zero. For the
			// +x face, across is (0,0,0.5) and up is (0,-0.5,0), putting the quad at x = 0.5.
			Vector3 across = Vector3.Cross(f, Mathf.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up) * 0.5f;
			Vector3 up = Vector3.Cross(f, across);
			Vector3 c = f * 0.5f;
			int b = v.Count;
			v.AddRange(new[] { c - across - up, c + across - up, c + across + up, c - across + up });
			for (int k = 0; k < 4; k++) n.Add(f);
			t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
		}
		Mesh m = new Mesh { name = name };
		m.SetVertices(v);
		m.SetNormals(n);
		m.SetUVs(0, Enumerable.Repeat(uv, v.Count).ToList());
		m.SetTriangles(t, 0);
		m.RecalculateBounds();
		return m;
	}
}

}
