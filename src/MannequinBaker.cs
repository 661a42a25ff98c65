/*
 * Bakes the visible meshes of equipment, as posed on a hidden copy of the armor stand's rig, into
 * parts in the rig root's space with their combined bounds, cached per item name and pose. Ensure
 * builds the rig once. Get poses it through Pose, copies each attach child of the item onto a
 * matching joint, bakes or references their meshes, cuts chest or legs garments out of the baked
 * body, then destroys the copies. Vanilla rechecks a captured pose file and, when it changes,
 * clears the caches so later calls rebake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Math = System.Math;

namespace Calsato.Storehouse {

/// Equipment worn by the game's own armor stand, baked in the figure's space on a hidden copy
/// of the stand's Player Pose rig. Attach points follow the game's joints. Chest and legs
/// textures of the armour material are cut out of the posed body mesh. When
/// armorstand_pose.json is there, the rig takes that captured pose; otherwise the stand's own
/// Animator poses it and the upper arms are turned to a fixed angle from straight down.
internal static class MannequinBaker {

	private static GameObject holder;
	private static Transform root;
	private static SkinnedMeshRenderer body;
	private static Animator animator;
	private static bool told;
	/// <summary>
	/// Running count of bakes and their total milliseconds, accumulated by Get.
	/// </summary>
	public static int Baked;
	public static double BakeMs;
	private static bool toldShader;
	private static VanillaPose vanilla;
	private static string vanillaFrom;
	private static DateTime vanillaStamp;
	private static bool toldVanilla;
	private const float ArmAngle = 15f;
	private static bool toldArms;
	/// <summary>
	/// Records which pose the rig currently holds: -1 none, 0 also stands for the captured pose,
	/// otherwise the Animator's Pose index. Pose skips work when it already matches.
	/// </summary>
	private static int posed = -1;
	/// <summary>
	/// TickCount of the last file check; it limits Vanilla to one disk look per 2000 ms.
	/// </summary>
	private static int vanillaLooked = int.MinValue;

	/// <summary>
	/// Keyed by item name and pose. Failed bakes are stored as null, so they are not retried until
	/// Vanilla clears the cache.
	/// </summary>
	private static readonly Dictionary<(string, int), ItemVisual> cache = new Dictionary<(string, int), ItemVisual>();
	private static readonly Dictionary<Outfits.Slot, string> joints = new Dictionary<Outfits.Slot, string> {
		[Outfits.Slot.Helmet] = "Helmet_attach", [Outfits.Slot.Weapon] = "RightHand_Attach", [Outfits.Slot.Shield] = "LeftHand_Attach" };
	/// <summary>
	/// Baked body mesh per pose, the source for garment cutting.
	/// </summary>
	private static readonly Dictionary<int, Mesh> bodies = new Dictionary<int, Mesh>();
	private static readonly Dictionary<Texture, Texture2D> readable = new Dictionary<Texture, Texture2D>();
	private static readonly Dictionary<string, Material> garments = new Dictionary<string, Material>(StringComparer.Ordinal);

	/// <summary>
	/// Direction the figure faces in the root's space, set by Ensure from the feet. ArmsDown turns
	/// the arms about it.
	/// </summary>
	public static Vector3 Forward { get; private set; } = Vector3.forward;
	public static string ForwardFrom { get; private set; } = "assumed +z";

	/// <summary>
	/// Bakes the rig as it stands, so it must be called after Pose. A destroyed cached mesh is
	/// rebaked.
	/// </summary>
	private static Mesh BodyPosed(int pose) {
		if (bodies.TryGetValue(pose, out Mesh m) && m) return m;
		m = new Mesh { name = "storehouse_mannequin_body_" + pose };
		body.BakeMesh(m, false);
		return bodies[pose] = m;
	}

	/// <summary>
	/// Reads a GPU texture back by blitting it into a temporary render texture capped at 512 per
	/// side and copying the pixels. The previous active render texture is restored so other
	/// rendering is left as it was.
	/// </summary>
	private static Texture2D Readable(Texture tex) {
		if (readable.TryGetValue(tex, out Texture2D r) && r) return r;
		int w = Mathf.Min(512, tex.width), h = Mathf.Min(512, tex.height);
		RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
		RenderTexture was = RenderTexture.active;
		Graphics.Blit(tex, rt);
		RenderTexture.active = rt;
		r = new Texture2D(w, h, TextureFormat.RGBA32, false);
		r.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
		r.Apply();
		RenderTexture.active = was;
		RenderTexture.ReleaseTemporary(rt);
		return readable[tex] = r;
	}

	/// <summary>
	/// Keeps a body triangle when the highest alpha at its three corners and its centroid exceeds
	/// 0.25; corner alphas 0, 0, 0.1 with a centroid of 0.3 keep it. The new mesh shares all posed
	/// vertices and drops only triangles. Returns null without UVs or when nothing is kept.
	/// </summary>
	private static Mesh Garment(Mesh posed, Texture garment) {
		Texture2D tex = Readable(garment);
		Vector2[] uv = posed.uv;
		if (uv == null || uv.Length == 0) return null;
		List<int> kept = new List<int>();
		int[] t = posed.GetTriangles(0);
		for (int i = 0; i < t.Length; i += 3) {
			Vector2 p = uv[t[i]], q = uv[t[i + 1]], s = uv[t[i + 2]];
			Vector2 mid = (p + q + s) / 3f;
			float alpha = Mathf.Max(Mathf.Max(tex.GetPixelBilinear(p.x, p.y).a, tex.GetPixelBilinear(q.x, q.y).a),
				Mathf.Max(tex.GetPixelBilinear(s.x, s.y).a, tex.GetPixelBilinear(mid.x, mid.y).a));
			if (alpha <= 0.25f) continue;
			kept.Add(t[i]);
			kept.Add(t[i + 1]);
			kept.Add(t[i + 2]);
		}
		if (kept.Count == 0) return null;
		Mesh m = new Mesh { name = "storehouse_garment_" + garment.name, indexFormat = posed.indexFormat };
		m.SetVertices(posed.vertices);
		m.SetNormals(posed.normals);
		m.SetUVs(0, uv);
		m.SetTriangles(kept, 0);
		m.RecalculateBounds();
		return m;
	}

	/// <summary>
	/// The key is the item name plus the texture property, so the fallback branch can tell from its
	/// suffix whether to fill _ChestTex or _LegsTex and clear the other.
	/// </summary>
	private static Material GarmentMaterial(Texture garment, string key) {
		if (garments.TryGetValue(key, out Material mat) && mat) return mat;
		Shader cutout = Glass.Loaded("Legacy Shaders/Transparent/Cutout/Diffuse");
		if (cutout && cutout.isSupported) {
			mat = new Material(cutout) { name = "storehouse_garment_" + key };
			mat.SetTexture("_MainTex", garment);
			if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
		} else {
			if (!toldShader) {
				toldShader = true;
				Plugin.Log.LogWarning("Mannequins: no cutout shader in this build; garments drawn on the body's material.");
			}
			mat = new Material(body.sharedMaterials[0]) { name = "storehouse_garment_" + key };
			foreach (string prop in new[] { "_ChestTex", "_LegsTex" }) {
				if (mat.HasProperty(prop)) mat.SetTexture(prop, key.EndsWith(prop, StringComparison.Ordinal) ? garment : null);
			}
		}
		return garments[key] = mat;
	}

	/// <summary>
	/// True when the prefab has a child whose name starts with attach, or its armor material
	/// carries a chest or legs texture.
	/// </summary>
	public static bool Wearable(GameObject prefab) {
		if (!prefab) return false;
		foreach (Transform child in prefab.transform) {
			if (child.name.StartsWith("attach", StringComparison.Ordinal)) return true;
		}
		Material armor = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_armorMaterial;
		if (armor is null) return false;
		return armor.HasProperty("_ChestTex") && armor.GetTexture("_ChestTex")
			|| armor.HasProperty("_LegsTex") && armor.GetTexture("_LegsTex");
	}

	/// <summary>
	/// Returns the parsed capture or null. On a changed path or file time it resets the rig pose
	/// and the baked caches, since those were built against the old pose. A missing file is
	/// recorded as DateTime.MinValue.
	/// </summary>
	public static VanillaPose Vanilla() {
		string path = StoreModel.AssetPath("armorstand_pose.json");
		if (path == vanillaFrom && Environment.TickCount - vanillaLooked < 2000) return vanilla;
		vanillaLooked = Environment.TickCount;
		DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
		if (path == vanillaFrom && stamp == vanillaStamp) return vanilla;
		vanillaFrom = path;
		vanillaStamp = stamp;
		vanilla = null;
		posed = -1;
		cache.Clear();
		bodies.Clear();
		if (stamp == DateTime.MinValue) {
			Plugin.Log.LogWarning("Mannequins: no " + path + "; the stand's own Animator poses the sets, the carved arms stay as carved.");
			return null;
		}
		try {
			vanilla = VanillaPose.Parse(File.ReadAllText(path), Path.GetFileName(path));
		} catch (Exception e) {
			Plugin.Log.LogWarning("Mannequins: " + path + " not read (" + e.Message + ").");
		}
		if (vanilla == null)
			Plugin.Log.LogWarning("Mannequins: " + path + " is no storehouse-native-pose-capture/1; the stand's own Animator poses the sets.");
		else
			Plugin.Log.LogInfo($"Mannequins: the vanilla pose, {vanilla.Bones.Count} bones at scale {vanilla.Scale:F2}, from {path}.");
		return vanilla;
	}

	/// <summary>
	/// Each bone is matched by its slash-joined path below Visual. Its 12 floats are read as a
	/// row-major 3x4 matrix: columns 0 to 2 are the axes and column 3 the position in Visual's
	/// space. An identity rotation with translation (tx, ty, tz) puts the bone at
	/// Visual.TransformPoint(tx, ty, tz).
	/// </summary>
	private static void PoseVanilla(VanillaPose pose) {
		Transform visual = root.Find("Visual");
		if (!visual) {
			Plugin.Log.LogWarning("Mannequins: no Visual in the stand's Player Pose; the vanilla pose not applied.");
			return;
		}
		if (animator) animator.enabled = false;
		int count = 0;
		List<string> missing = new List<string>();
		foreach (Transform bone in visual.GetComponentsInChildren<Transform>(true)) {
			if (bone == visual) continue;
			string path = bone.name;
			for (Transform up = bone.parent; up && up != visual; up = up.parent) path = up.name + "/" + path;
			if (!pose.Bones.TryGetValue(path, out float[] m)) {
				missing.Add(path);
				continue;
			}
			Vector3 x = new Vector3(m[0], m[4], m[8]);
			Vector3 y = new Vector3(m[1], m[5], m[9]);
			Vector3 z = new Vector3(m[2], m[6], m[10]);
			// A mirrored frame (negative determinant) can't be expressed as a rotation, so that
			// bone keeps its current pose.
			if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) continue;
			bone.position = visual.TransformPoint(new Vector3(m[3], m[7], m[11]));
			if (z.sqrMagnitude > 1e-12f && y.sqrMagnitude > 1e-12f) bone.rotation = visual.rotation * Quaternion.LookRotation(z, y);
			count++;
		}
		// The check below runs once. It compares each arm joint's position in root space with the
		// capture's point for it and keeps the largest gap; above 0.005 (5 mm) the log warns.
		if (toldVanilla) return;
		toldVanilla = true;
		double worst = 0d;
		string worstName = "";
		foreach (string name in new[] { "LeftArm", "LeftForeArm", "LeftHand_Attach", "RightArm", "RightForeArm", "RightHand_Attach" }) {
			Transform joint = Utils.FindChild(root, name, Utils.IterativeSearchType.DepthFirst);
			if (joint is null || !pose.Has(name)) continue;
			Vector3 at = root.InverseTransformPoint(joint.position);
			D3 want = pose.Point(name);
			double off = Math.Sqrt((at.x - want.x) * (at.x - want.x) + (at.y - want.y) * (at.y - want.y) + (at.z - want.z) * (at.z - want.z));
			if (off <= worst) continue;
			worst = off;
			worstName = name;
		}
		string notIn = missing.Count == 0 ? ""
			: "; not in it: " + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? $" and {missing.Count - 8} more" : "");
		string miss = worst > 0.005 ? " (worst " + worstName + ": the fists miss the held items)" : "";
		Plugin.Log.LogInfo($"Mannequins: the rig in the vanilla pose ({count} bones from {pose.From}{notIn}); its arm joints {worst * 1000d:F1} mm from where the carved arms were posed{miss}; forward {Forward:F2} ({ForwardFrom}).");
	}

	/// <summary>
	/// Builds the rig once and returns true while it still exists. The holder stays inactive while
	/// the stand is copied and stripped of scripts and cloth, so those components don't get to run.
	/// The rig sits far below the world with every renderer off. A new rig resets the pose marker
	/// and the baked bodies.
	/// </summary>
	public static bool Ensure() {
		if (holder && root && body) return true;
		GameObject prefab = ZNetScene.instance
			? ZNetScene.instance.GetPrefab("ArmorStand_Male") ?? ZNetScene.instance.GetPrefab("ArmorStand")
			: null;
		Transform stand = prefab ? prefab.transform.Find("Player Pose") : null;
		if (!stand) {
			if (!told) {
				told = true;
				Plugin.Log.LogWarning("Mannequins: no ArmorStand_Male/Player Pose in this game; worn sets are not drawn.");
			}
			return false;
		}
		holder = new GameObject("storehouse_mannequin_rig");
		holder.SetActive(false);
		holder.transform.position = new Vector3(0f, -5000f, 0f);
		GameObject rig = UnityEngine.Object.Instantiate(stand.gameObject, holder.transform, false);
		foreach (MonoBehaviour mb in rig.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
		foreach (Cloth cloth in rig.GetComponentsInChildren<Cloth>(true)) UnityEngine.Object.DestroyImmediate(cloth);
		root = rig.transform;
		animator = rig.GetComponentInChildren<Animator>(true);
		SkinnedMeshRenderer[] skins = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
		body = skins.FirstOrDefault(s => s.name == "body") ?? skins.FirstOrDefault();
		if (!body) {
			UnityEngine.Object.Destroy(holder);
			holder = null;
			return false;
		}
		foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
		holder.SetActive(true);
		posed = -1;
		bodies.Clear();
		Forward = MeasureForward();
		return true;
	}

	/// <summary>
	/// Sums the foot-to-toe vectors of both feet in root space and drops the height. For example,
	/// (0.02,-0.05,0.12) and (-0.02,-0.05,0.12) give (0,0,1) after normalising. Without usable
	/// bones it assumes +z.
	/// </summary>
	private static Vector3 MeasureForward() {
		Vector3 sum = Vector3.zero;
		foreach (string side in new[] { "Left", "Right" }) {
			Transform foot = Utils.FindChild(root, side + "Foot", Utils.IterativeSearchType.DepthFirst);
			if (foot is null) continue;
			Transform toe = Utils.FindChild(root, side + "ToeBase", Utils.IterativeSearchType.DepthFirst)
				?? Utils.FindChild(root, side + "Toe", Utils.IterativeSearchType.DepthFirst);
			if (toe is null) continue;
			sum += root.InverseTransformPoint(toe.position) - root.InverseTransformPoint(foot.position);
		}
		sum.y = 0f;
		if (sum.sqrMagnitude < 1e-06f) {
			ForwardFrom = "assumed +z (no foot and toe bones)";
			return Vector3.forward;
		}
		ForwardFrom = "the rig's feet";
		Plugin.Log.LogInfo($"Mannequins: a baked set faces {sum.normalized:F2} in the figure's space (from the rig's feet).");
		return sum.normalized;
	}

	/// <summary>
	/// With a capture loaded, every pose index maps to it. Otherwise the Animator is stepped six
	/// times by 0.5 s to settle into the requested pose, then frozen so the arm adjustment stays
	/// put.
	/// </summary>
	private static void Pose(int index) {
		VanillaPose v = Vanilla();
		if (v != null) {
			if (posed != 0) {
				PoseVanilla(v);
				posed = 0;
			}
			return;
		}
		if (posed == index || !animator) return;
		animator.enabled = true;
		animator.SetInteger("Pose", index);
		for (int i = 0; i < 6; i++) animator.Update(0.5f);
		animator.enabled = false;
		ArmsDown();
		posed = index;
	}

	/// <summary>
	/// Measures each upper arm's angle from straight down, in the plane across the forward axis,
	/// and turns it to ArmAngle (15 degrees) on the same side. For example, -40 becomes -15 by a 25
	/// degree turn. Arms too short in that plane are left alone.
	/// </summary>
	private static void ArmsDown() {
		Vector3 axis = root.TransformDirection(Forward);
		List<string> report = new List<string>();
		foreach (string side in new[] { "Left", "Right" }) {
			Transform arm = Utils.FindChild(root, side + "Arm", Utils.IterativeSearchType.DepthFirst);
			Transform fore = Utils.FindChild(root, side + "ForeArm", Utils.IterativeSearchType.DepthFirst);
			if (!arm || !fore) {
				report.Add(side.ToLowerInvariant() + ": no arm bones");
				continue;
			}
			Vector3 along = Vector3.ProjectOnPlane(fore.position - arm.position, axis);
			if (along.sqrMagnitude < 1e-08f) continue;
			float was = Vector3.SignedAngle(Vector3.down, along, axis);
			float want = (was < 0f ? -1f : 1f) * ArmAngle;
			arm.Rotate(axis, want - was, Space.World);
			report.Add($"{side.ToLowerInvariant()} {was:F0} -> {want:F0}");
		}
		if (toldArms) return;
		toldArms = true;
		Plugin.Log.LogInfo($"Mannequins: upper arms from straight down, pose {animator.GetInteger("Pose")}: {string.Join(", ", report)}.");
	}

	/// <summary>
	/// Returns null on headless runs, for a missing item, when the rig can't be built, or when
	/// nothing drawable came out.
	/// </summary>
	public static ItemVisual Get(GameObject item, int pose, Outfits.Slot slot) {
		if (!item || Plugin.Headless) return null;
		if (Vanilla() != null) pose = 0;
		if (cache.TryGetValue((item.name, pose), out ItemVisual known)) return known;
		if (!Ensure()) return null;
		Stopwatch watch = Stopwatch.StartNew();
		Pose(pose);
		List<GameObject> worn = new List<GameObject>();
		foreach (Transform part in item.transform) {
			if (!part.name.StartsWith("attach", StringComparison.Ordinal)) continue;
			Transform joint;
			// attach_skin goes to the body's parent, plain attach to the slot's named joint, and
			// any other attach_ name to the bone named after its seven-character prefix.
			if (part.name == "attach_skin") joint = body.transform.parent;
			else if (part.name == "attach") joint = joints.TryGetValue(slot, out string named) ? Utils.FindChild(root, named, Utils.IterativeSearchType.DepthFirst) : null;
			else joint = Utils.FindChild(root, part.name.Substring(7), Utils.IterativeSearchType.DepthFirst);
			if (!joint) continue;
			GameObject copy = UnityEngine.Object.Instantiate(part.gameObject, joint, false);
			foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
			foreach (Cloth cloth in copy.GetComponentsInChildren<Cloth>(true)) UnityEngine.Object.DestroyImmediate(cloth);
			copy.transform.localPosition = Vector3.zero;
			copy.transform.localRotation = Quaternion.identity;
			copy.SetActive(true);
			// Skinned pieces are rebound to the body's skeleton so that BakeMesh deforms them with
			// the posed rig.
			foreach (SkinnedMeshRenderer skin in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
				skin.rootBone = body.rootBone;
				skin.bones = body.bones;
			}
			worn.Add(copy);
		}
		ItemVisual visual = new ItemVisual();
		Matrix4x4 toFigure = root.worldToLocalMatrix;
		bool any = false;
		foreach (GameObject copy in worn) {
			foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) {
				Mesh mesh;
				Matrix4x4 m;
				// BakeMesh without scale gives vertices under the renderer's position and rotation
				// only, hence the unit-scale TRS. Plain meshes are referenced as shared and use
				// their full matrix. All parts end up in root space.
				if (r is SkinnedMeshRenderer skinned && skinned.sharedMesh) {
					mesh = new Mesh { name = "storehouse_worn_" + item.name };
					skinned.BakeMesh(mesh, false);
					m = toFigure * Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
				} else {
					if (!(r is MeshRenderer)) continue;
					Mesh shared = r.GetComponent<MeshFilter>()?.sharedMesh;
					if (shared is null) continue;
					mesh = shared;
					m = toFigure * r.transform.localToWorldMatrix;
				}
				visual.Parts.Add(new ItemVisual.Part { Mesh = mesh, Mats = r.sharedMaterials, M = m, Name = r.name, Readable = mesh.isReadable,
					Shadows = ShadowCastingMode.On, Receive = true, Probes = LightProbeUsage.BlendProbes, Reflections = ReflectionProbeUsage.BlendProbes });
				Bounds b = Geometry.Xform(m, mesh.bounds);
				if (any) visual.Bounds.Encapsulate(b);
				else { visual.Bounds = b; any = true; }
			}
		}
		if (slot == Outfits.Slot.Chest || slot == Outfits.Slot.Legs) {
			Material armor = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_armorMaterial;
			string prop = slot == Outfits.Slot.Chest ? "_ChestTex" : "_LegsTex";
			Texture tex = armor is null || !armor.HasProperty(prop) ? null : armor.GetTexture(prop);
			Mesh cut = tex is null ? null : Garment(BodyPosed(pose), tex);
			if (!(cut is null)) {
				Matrix4x4 m = toFigure * Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one);
				visual.Parts.Add(new ItemVisual.Part { Mesh = cut, Mats = new[] { GarmentMaterial(tex, item.name + prop) }, M = m, Name = "garment", Readable = true,
					Shadows = ShadowCastingMode.On, Receive = true, Probes = LightProbeUsage.BlendProbes, Reflections = ReflectionProbeUsage.BlendProbes });
				Bounds b = Geometry.Xform(m, cut.bounds);
				if (any) visual.Bounds.Encapsulate(b);
				else { visual.Bounds = b; any = true; }
			}
		}
		// Copies are deactivated at once because Destroy takes effect later; this keeps them out
		// of the next bake.
		foreach (GameObject copy in worn) {
			copy.SetActive(false);
			UnityEngine.Object.Destroy(copy);
		}
		watch.Stop();
		BakeMs += watch.Elapsed.TotalMilliseconds;
		Baked++;
		return cache[(item.name, pose)] = visual.Parts.Count > 0 ? visual : null;
	}
}

}
