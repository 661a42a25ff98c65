using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse;

/// <summary>
/// What an item model is, read off its prefab and not drawn anywhere: its meshes,
/// materials and placement relative to the prefab root, and the boxes it is measured by.
/// </summary>
internal sealed class ItemVisual
{
	internal sealed class Part
	{
		public Mesh Mesh;
		public Material[] Mats;
		/// <summary>From the mesh's own space to the prefab root's.</summary>
		public Matrix4x4 M;
		public string Name;
		public bool Readable;
		public ShadowCastingMode Shadows;
		public bool Receive;
		public LightProbeUsage Probes;
		public ReflectionProbeUsage Reflections;
	}

	public readonly List<Part> Parts = [];

	private int tris = -1;
	/// <summary>
	/// Counted once, on first read, and never recounted: parts added afterwards are not seen. Each
	/// submesh gives indices / 3, summed as long and clamped to int.MaxValue; a part without a mesh
	/// counts 0. Example: submeshes of 300 and 600 indices give 300 triangles.
	/// </summary>
	public int Triangles => tris >= 0 ? tris : tris = (int)Math.Min(int.MaxValue,
		Parts.Sum(p => p.Mesh ? Enumerable.Range(0, p.Mesh.subMeshCount)
			.Sum(i => (long)p.Mesh.GetIndexCount(i) / 3) : 0));

	/// <summary>The same model with only its lowest detail levels, or null where there is none.</summary>
	public ItemVisual Far;
	/// <summary>The model's own box, for where it is drawn.</summary>
	public Bounds Bounds;
	/// <summary>What is actually drawn, where that differs from the box.</summary>
	public Bounds Drawn;
	/// <summary>The box measured by the model's vertices where it could be.</summary>
	private Bounds? tight;
	private Vector3[] measured;
	/// <summary>Measured as hung on a wall item stand.</summary>
	public bool Mounted;
	public Bounds Tight => tight ?? Bounds;

	/// <summary>The extent the fit measures a prefab by: its tight box at the root's scale.</summary>
	public Vector3 TrueSize => Vector3.Scale(Tight.size, RootScaleV);

	/// <summary>The prefab root's mean scale.</summary>
	public float RootScale => (RootScaleV.x + RootScaleV.y + RootScaleV.z) / 3f;
	public Vector3 RootScaleV = Vector3.one;
	private string prefabName;
	public string PrefabName => prefabName;

	/// <summary>Parts to leave out in the Root Bin, per prefab.</summary>
	private static readonly Dictionary<string, string[]> Greens = new()
	{
		["Carrot"] = ["blast"],
		["Turnip"] = ["blast"],
	};
	private ItemVisual topless;
	/// <summary>The model without the parts Greens names for its prefab, or the model itself.</summary>
	public ItemVisual Topless
	{
		get
		{
			if (topless != null) return topless;
			if (prefabName == null || !Greens.TryGetValue(prefabName, out var drop))
				return topless = this;
			var v = new ItemVisual { RootScaleV = RootScaleV, Bounds = Bounds, tight = tight, prefabName = prefabName };
			// Points the copy at itself, so asking the copy for Topless never builds another.
			v.topless = v;   // it is already topless
			foreach (var p in Parts)
				if (!drop.Any(n => p.Name != null && p.Name.StartsWith(n, StringComparison.Ordinal)))
					v.Parts.Add(p);
			// Dropping nothing or dropping everything leaves the whole model in use.
			if (v.Parts.Count == Parts.Count || v.Parts.Count == 0)
			{
				Plugin.Log.LogWarning($"Item model '{prefabName}': greens ({string.Join(", ", drop)}) " +
					$"{(v.Parts.Count == 0 ? "are the whole model" : "not found")}; drawn whole in the Root Bin.");
				return topless = this;
			}
			// What is drawn is measured without the left-out parts.
			v.Drawn = Geometry.Xform(v.Parts[0].M, v.Parts[0].Mesh.bounds);
			foreach (var p in v.Parts)
				v.Drawn.Encapsulate(Geometry.Xform(p.M, p.Mesh.bounds));
			Plugin.Log.LogInfo($"Item model '{prefabName}': {Parts.Count - v.Parts.Count} green part(s) " +
				"left out in the Root Bin.");
			return topless = v;
		}
	}

	private static readonly Dictionary<string, ItemVisual> cache = [];

	/// <summary>Prefabs with no mesh of their own, drawn with another's model.</summary>
	private static readonly Dictionary<string, string> StandIns = new(StringComparer.Ordinal)
	{
		["TrophyForestTroll"] = "TrophyFrostTroll",
	};

	public static ItemVisual Get(string prefab) =>
		ObjectDB.instance ? Get(ObjectDB.instance.GetItemPrefab(prefab)) : null;

	/// <summary>The name of the item an FW_ or SP_ prefab is a variant of; null for anything else.</summary>
	private static string TwinOf(string name) =>
		name.StartsWith("FW_", StringComparison.Ordinal) || name.StartsWith("SP_", StringComparison.Ordinal)
			? name[3..] : null;

	public static ItemVisual Get(GameObject prefab)
	{
		if (!prefab) return null;
		if (cache.TryGetValue(prefab.name, out var v)) return v;
		// A model whose shader does not show in the stores is drawn with its twin's model.
		var near = Measure(prefab);
		if (near != null && TwinOf(prefab.name) is { } twin &&
			twin != prefab.name &&
			near.Parts.Any(p => p.Mats.Any(m => m && m.shader && m.shader.name.StartsWith("Custom/Fallen", StringComparison.Ordinal))) &&
			ObjectDB.instance && ObjectDB.instance.GetItemPrefab(twin) is { } twinned &&
			Get(twinned) is { } viaTwin)
		{
			Plugin.Log.LogInfo($"Item model '{prefab.name}': its shader ({near.Parts
				.SelectMany(p => p.Mats).First(m => m && m.shader && m.shader.name.StartsWith(
					"Custom/Fallen", StringComparison.Ordinal)).shader.name}) does not show in the stores; " +
				$"drawn with {twin}'s model.");
			return cache[prefab.name] = viaTwin;
		}
		// Trophy*: the model is drawn and measured as a wall item stand shows it.
		if (prefab.name.StartsWith("Trophy", StringComparison.Ordinal) &&
			MeasureMount(prefab) is { } mounted)
			return cache[prefab.name] = mounted;
		if (near != null) near.Far = MeasureFar(prefab, near);
		else if (StandIns.TryGetValue(prefab.name, out var instead))
		{
			near = Get(instead);
			if (near != null)
				Plugin.Log.LogInfo($"Item model '{prefab.name}': its prefab has no mesh; " +
					$"drawn with {instead}'s model.");
			else
				Plugin.Log.LogWarning($"Item model '{prefab.name}': no visible mesh, nor {instead} " +
					"to draw it with; it is left out of the stores.");
		}
		return cache[prefab.name] = near;
	}

	/// <summary>
	/// Turns 180° about Y. Measure and MeasureFar apply it; MeasureMount does not.
	/// </summary>
	private static readonly UnityEngine.Matrix4x4 HalfTurn =
		UnityEngine.Matrix4x4.Rotate(UnityEngine.Quaternion.Euler(0f, 180f, 0f));
	/// <summary>Wind properties set to zero in a still copy of a material.</summary>
	private static readonly string[] WindProps =
		{ "_SwayDistance", "_SwaySpeed", "_RippleDistance", "_PushDistance" };
	private static readonly Dictionary<Material, Material> still = [];

	/// <summary>A still copy of a wind-driven material, made once per source material
	///          and shared by every part drawn with it; any other material is returned as it is.</summary>
	private static Material Still(Material src)
	{
		// A null material is passed through. A material without wind is cached as itself, and
		// Release leaves it alone.
		if (!src) return src;
		if (still.TryGetValue(src, out var m)) return m;
		m = src;
		if (src.HasProperty("_SwaySpeed") || src.HasProperty("_SwayDistance"))
		{
			m = new Material(src) { name = src.name + " (storehouse still)" };
			foreach (var p in WindProps)
				if (m.HasProperty(p)) m.SetFloat(p, 0f);
			Plugin.Log.LogInfo($"Contents: material '{src.name}' ({(src.shader ? src.shader.name : "no shader")}): " +
				"wind off in a copy (sway, ripple, push 0).");
		}
		return still[src] = m;
	}
	/// <summary>
	/// The copies are destroyed before the caches are cleared, because cached models still hold
	/// them. Every ItemVisual handed out earlier must then be got again.
	/// </summary>
	public static void Release()
	{
		foreach (var kv in still) if (kv.Value && kv.Value != kv.Key) UnityEngine.Object.Destroy(kv.Value);
		still.Clear();
		cache.Clear();
		ItemPoints.Release();
	}

	private static readonly Quaternion StandOut = Quaternion.identity;
	private static Quaternion? wallFrame;

	/// <summary>The turn of the wall item stand's attach point within the stand, read once.</summary>
	private static Quaternion? WallFrame()
	{
		// Only a found frame is kept, so a call made before ZNetScene exists tries again later.
		if (wallFrame.HasValue) return wallFrame;
		var stand = ZNetScene.instance ? ZNetScene.instance.GetPrefab("itemstand")?.GetComponent<ItemStand>() : null;
		if (!stand || !stand.m_attachOther) return null;
		// The attach point's turn relative to the stand's root, so the stand prefab's own world
		// rotation does not count.
		var turn = Quaternion.Inverse(stand.transform.rotation) * stand.m_attachOther.rotation;
		Plugin.Log.LogInfo($"Trophy mount: the wall item stand's attach point at " +
			$"{stand.transform.InverseTransformPoint(stand.m_attachOther.position):F3}, turned {turn.eulerAngles:F0} in the stand.");
		return wallFrame = StandOut * turn;
	}

	/// <summary>A trophy measured as hung on a wall item stand, centred on the stand's attach point.</summary>
	private static ItemVisual MeasureMount(GameObject prefab)
	{
		var attach = prefab.transform.Find("attach");
		if (!attach || WallFrame() is not { } wall) return null;
		var standing = attach.Find("attachobj") ?? attach;
		// The item's own hanging offsets where it has them, none otherwise.
		var offsets = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemStandOffsets;
		var settings = offsets?.FirstOrDefault(o => (o.m_orientations & ItemStand.HangOrientation.HangDown) != 0)
			?? new ItemStand.OrientationSettings();
		var model = UnityEngine.Matrix4x4.TRS(attach.localPosition + settings.m_position,
			attach.localRotation * UnityEngine.Quaternion.Euler(settings.m_rotation),
			Vector3.Scale(attach.localScale, settings.m_scale));
		// From the world space of the attach object to the wall frame, by way of the attach
		// point's local placement plus the item's hanging offsets.
		var w = UnityEngine.Matrix4x4.Rotate(wall) * model * standing.worldToLocalMatrix;
		var v = new ItemVisual { prefabName = prefab.name, Mounted = true };
		foreach (var r in standing.GetComponentsInChildren<Renderer>(true))
		{
			if (!r.enabled || r is ParticleSystemRenderer) continue;
			// Only the first level of a LODGroup is drawn.
			var lod = r.GetComponentInParent<LODGroup>(true);
			// Only groups with more than one level are filtered.
			if (lod != null && lod.GetLODs() is { Length: > 1 } lods &&
				!lods[0].renderers.Contains(r)) continue;
			var mesh = (r is SkinnedMeshRenderer s) ? s.sharedMesh
				: (r is MeshRenderer) ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
			if (!mesh) continue;
			v.Parts.Add(new Part
			{
				Mesh = mesh,
				Mats = r.sharedMaterials.Select(Still).ToArray(),
				M = w * r.transform.localToWorldMatrix,
				Name = r.name, Readable = mesh.isReadable,
				Shadows = r.shadowCastingMode, Receive = r.receiveShadows,
				Probes = r.lightProbeUsage, Reflections = r.reflectionProbeUsage,
			});
		}
		// The first box replaces the default box, so the origin is not taken in.
		var first = true;
		foreach (var p in v.Parts)
		{
			var b = Geometry.Xform(p.M, p.Mesh.bounds);
			if (first) { v.Bounds = b; first = false; }
			else v.Bounds.Encapsulate(b);
		}
		// A squared size under 1e-8 is a size under 1e-4 on every axis. Returning null lets Get
		// measure the prefab the ordinary way.
		if (v.Parts.Count == 0 || v.Bounds.size.sqrMagnitude < 1e-8f) return null;
		Plugin.Log.LogInfo($"Item model '{prefab.name}': hung as on a wall item stand, {v.Parts.Count} mesh(es), " +
			$"size {v.Bounds.size:F3}, centre {v.Bounds.center:F3} from the attach point.");
		return v;
	}

	/// <summary>The model as drawn from afar: each LODGroup's lowest level that shows anything,
	///          plus the near model's parts that no LODGroup holds. Null where it is not
	///          markedly lighter than the near model.</summary>
	private static ItemVisual MeasureFar(GameObject prefab, ItemVisual near)
	{
		// Groups with a single level have no lighter version, and without any other group there is
		// no far model.
		var lods = prefab.GetComponentsInChildren<LODGroup>(true).Where(g => g.lodCount > 1).ToList();
		if (lods.Count == 0) return null;
		var root = prefab.transform;
		var keep = new HashSet<Renderer>();
		var all = new HashSet<Renderer>();
		foreach (var g in lods)
		{
			var levels = g.GetLODs();
			foreach (var l in levels)
				foreach (var r in l.renderers)
					if (r) all.Add(r);
			// Goes from the lowest level upward and takes the first that still has live renderers.
			for (int i = levels.Length - 1; i >= 0; i--)
			{
				var own = levels[i].renderers.Where(r => r).ToList();
				if (own.Count == 0) continue;
				foreach (var r in own) keep.Add(r);
				break;
			}
		}
		// Shares the near model's boxes, so the far model is fitted the same.
		var far = new ItemVisual { RootScaleV = near.RootScaleV, prefabName = prefab.name,
			Bounds = near.Bounds, tight = near.tight };
		foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
		{
			if (all.Contains(r) && !keep.Contains(r)) continue;  // another level's
			// Parts outside any LODGroup are matched to the near model by name only.
			if (!all.Contains(r) && !near.Parts.Any(x => x.Name == r.name)) continue;  // not part of the near model
			Mesh mesh = (r is SkinnedMeshRenderer s) ? s.sharedMesh
				: (r is MeshRenderer) ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
			if (!mesh) continue;
			var M = HalfTurn * root.worldToLocalMatrix * r.transform.localToWorldMatrix;
			far.Parts.Add(new Part { Mesh = mesh, Mats = r.sharedMaterials.Select(Still).ToArray(), M = M,
				Name = r.name, Readable = mesh.isReadable, Shadows = r.shadowCastingMode,
				Receive = r.receiveShadows, Probes = r.lightProbeUsage, Reflections = r.reflectionProbeUsage });
		}
		// The far model must have at most 80% of the near model's triangles. Example: near 1000,
		// far 850 gives null; far 800 is kept.
		if (far.Parts.Count == 0 || far.Triangles > near.Triangles * 0.8f) return null;
		Plugin.Log.LogInfo($"Item model '{prefab.name}': far version {far.Triangles} triangles " +
			$"(near {near.Triangles}).");
		return far;
	}

	private static ItemVisual Measure(GameObject prefab, bool includeHidden = false)
	{
		var root = prefab.transform;   // every matrix below is taken relative to the prefab root
		// A renderer that only a LODGroup's lower levels show is not part of the full model.
		var hidden = new HashSet<Renderer>();
		foreach (var g in prefab.GetComponentsInChildren<LODGroup>(true))
		{
			var levels = g.GetLODs();
			// Renderers in level 0 are never hidden, even where a lower level lists them as well.
			var kept = new HashSet<Renderer>(levels.Length > 0 ? levels[0].renderers.Where(r => r) : Enumerable.Empty<Renderer>());
			for (int i = 1; i < levels.Length; i++)
				foreach (var r in levels[i].renderers)
					if (r && !kept.Contains(r)) hidden.Add(r);
		}

		var v = new ItemVisual { RootScaleV = root.localScale, prefabName = prefab.name };
		bool first = true;
		int unreadable = 0;
		foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
		{
			if (hidden.Contains(r)) continue;
			// Only what is shown at rest, unless nothing is.
			if (!includeHidden && (!r.enabled || !Kit.ActiveChain(r.transform, root))) continue;
			if (includeHidden && InHand(r.transform, root)) continue;   // the hand model's own copy of the mesh
			// Parts under attach_skin only where there is nothing else to draw.
			if (Under(r.transform, root, "attach_skin") && prefab.GetComponentsInChildren<Renderer>(true).Any(o => !ReferenceEquals(o, r) && !Under(o.transform, root, "attach_skin") &&
				(includeHidden || (o.enabled && Kit.ActiveChain(o.transform, root))))) continue;
			Mesh mesh = (r is SkinnedMeshRenderer s) ? s.sharedMesh
				: (r is MeshRenderer) ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
			if (!mesh) continue;
			// Matrices run from the renderer's space to the root's, and the root's own scale is
			// undone by worldToLocalMatrix; TrueSize and Points put RootScaleV back, so it must
			// not be applied twice.
			var M = HalfTurn * root.worldToLocalMatrix * r.transform.localToWorldMatrix;
			v.Parts.Add(new Part { Mesh = mesh, Mats = r.sharedMaterials.Select(Still).ToArray(), M = M,
				Name = r.name, Readable = mesh.isReadable, Shadows = r.shadowCastingMode,
				Receive = r.receiveShadows, Probes = r.lightProbeUsage, Reflections = r.reflectionProbeUsage });
		}
		// A model read with its hidden parts keeps one part per mesh, the most upright.
		if (includeHidden && v.Parts.Count > 1)
		{
			// One part per mesh, the one whose up axis points most along Y. Example: an up column
			// of (0, 0.7, 0.7) gives 0.71 and loses to (0, 1, 0), which gives 1.
			var keep = v.Parts.GroupBy(p => p.Mesh).Select(g => g.OrderByDescending(p => p.M.GetColumn(1).normalized.y).First()).ToList();
			if (keep.Count < v.Parts.Count)
			{
				Plugin.Log.LogInfo($"Item model '{prefab.name}': hidden model, {v.Parts.Count - keep.Count} repeat(s) of a mesh left out " +
					$"({string.Join(", ", v.Parts.Except(keep).Select(p => p.Name))}); kept " +
					$"{string.Join(", ", keep.Select(p => p.Name))}, the most upright.");
				v.Parts.RemoveAll(p => !keep.Contains(p));   // order preserved
			}
			else
				Plugin.Log.LogInfo($"Item model '{prefab.name}': hidden model of {v.Parts.Count} different meshes, all kept: " +
					string.Join(", ", v.Parts.Select(p => $"{p.Name} ({p.Mesh.name}, up {p.M.GetColumn(1).normalized.y:F2})")) + ".");
		}
		foreach (var p in v.Parts)
		{
			if (!p.Readable) unreadable++;
			var b = Geometry.Xform(p.M, p.Mesh.bounds);
			if (first) { v.Bounds = b; first = false; }
			else v.Bounds.Encapsulate(b);
		}
		// Nothing shown at rest: read again with the hidden parts.
		if (v.Parts.Count == 0 || v.Bounds.size.sqrMagnitude < 1e-8f)
		{
			// The second pass has includeHidden set, so this recursion happens at most once.
			if (!includeHidden) return Measure(prefab, includeHidden: true);
		}
		if (v.Parts.Count == 0 || v.Bounds.size.sqrMagnitude < 1e-8f)
		{
			if (!StandIns.ContainsKey(prefab.name))
				Plugin.Log.LogWarning($"Item model '{prefab.name}': no visible mesh; it is left out of the stores.");
			return null;
		}
		// The tight box is only computed here.
		v.tight = TightOf(v, out var how);
		Plugin.Log.LogInfo($"Item model '{prefab.name}': {v.Parts.Count} mesh(es), size {v.Bounds.size:F3}, " +
			$"root scale {root.localScale:F3}" +
			(unreadable > 0 ? $", {unreadable} not readable (drawn per copy or instanced instead of merged)" : "") +
			(Vector3.Distance(v.Tight.size, v.Bounds.size) > 0.005f || Vector3.Distance(v.Tight.center, v.Bounds.center) > 0.005f ? $"; true size {v.Tight.size:F3}, " +
				$"centre {(v.Tight.center - v.Bounds.center) * 1000f:F0} mm off the box's ({how})" : "") + ".");
		return v;
	}

	private static bool InHand(Transform t, Transform root) => Under(t, root, "equipoffset");
	private static bool Under(Transform t, Transform root, string name)
	{
		for (; t && t != root; t = t.parent)
			if (t.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	// The tight box: points read off the GPU where a mesh is not readable, else the
	// measured table where it still matches the box, else the vertices of readable
	// meshes and the box corners of the others.
	private static Bounds TightOf(ItemVisual v, out string how)
	{
		// Only tried where some mesh is unreadable. The points are kept for Points().
		if (v.Parts.Any(p => !p.Readable) && ItemPoints.Get(v.prefabName, v.Parts, v.Bounds) is { Length: > 0 } pts)
		{
			how = "GPU points";
			v.measured = pts;
			var g = new Bounds(pts[0], Vector3.zero);
			foreach (var n in pts) g.Encapsulate(n);
			return g;
		}
		if (v.Parts.Any(p => !p.Readable) && v.prefabName != null &&
			ItemTightBounds.Rows.TryGetValue(v.prefabName, out var tb))
		{
			// The table applies only while the model's box is within 2 mm of the stored one on
			// every axis. Example: a min off by 3 mm is warned about and falls through to the
			// vertices.
			var by = Vector3.Max(Abs(tb.Item1 - v.Bounds.min), Abs(tb.Item2 - v.Bounds.max));
			if (Mathf.Max(by.x, by.y, by.z) <= 0.002f)
			{
				how = "measured table";
				var b = new Bounds();
				b.SetMinMax(tb.Item3, tb.Item4);
				return b;
			}
			Plugin.Log.LogWarning($"Item model '{v.prefabName}': its box no longer matches the measured table " +
				$"(up to {Mathf.Max(by.x, by.y, by.z) * 1000f:F0} mm; a game update?): " +
				"measured by its vertices where readable, its box elsewhere.");
		}
		how = v.Parts.All(p => p.Readable) ? "vertices" : "vertices, box where not readable";
		Bounds b0 = default;
		bool first = true;
		void Grow(Vector3 p)
		{
			if (first) { b0 = new Bounds(p, Vector3.zero); first = false; }
			else b0.Encapsulate(p);
		}
		foreach (var p in v.Parts)
		{
			if (p.Readable)
				foreach (var x in p.Mesh.vertices)
					Grow(p.M.MultiplyPoint3x4(x));
			else
			{
				// The eight corners of the mesh's box.
				var e = p.Mesh.bounds;
				// Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. Example: i = 5 gives (+, -,
				// +).
				for (int i = 0; i < 8; i++)
					Grow(p.M.MultiplyPoint3x4(e.center + Vector3.Scale(e.extents,
						new Vector3(i % 2 == 0 ? -1 : 1, i % 4 < 2 ? -1 : 1, i < 4 ? -1 : 1))));
			}
		}
		// Falls back to the box when there are no parts to grow from.
		return first ? v.Bounds : b0;
	}
	private static Vector3 Abs(Vector3 a) => new(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));

	/// <summary>Points to find the model by: the measured points where there are any, else
	///          up to about 600 vertices of each readable mesh and the box corners of the others,
	///          at the root's scale.</summary>
	public Vector3[] Points()
	{
		// Built on first call and kept.
		if (points != null) return points;
		var pts = new List<Vector3>();
		if (measured != null)
			pts.AddRange(measured);
		else
		foreach (var p in Parts)
		{
			if (p.Readable)
			{
				var vs = p.Mesh.vertices;
				// Example: 6000 vertices give a step of 10 and 600 points; 1199 give a step of 1
				// and all 1199.
				int step = Mathf.Max(1, vs.Length / 600);
				for (int i = 0; i < vs.Length; i += step) pts.Add(p.M.MultiplyPoint3x4(vs[i]));
			}
			else
			{
				var b = p.Mesh.bounds;
				for (int i = 0; i < 8; i++)
					pts.Add(p.M.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
						new Vector3(i % 2 == 0 ? -1 : 1, i % 4 < 2 ? -1 : 1, i < 4 ? -1 : 1))));
			}
		}
		// Root scale is applied here because the matrices leave it out.
		for (int i = 0; i < pts.Count; i++) pts[i] = Vector3.Scale(pts[i], RootScaleV);
		return points = pts.ToArray();
	}
	private Vector3[] points;
}
