/*
 * Writes diagnostic reports about Unity object hierarchies to the plugin log. Path builds a
 * slash-separated name chain from a transform up to a root. Dump has Walk recurse depth-first
 * through every child to list components, meshes, renderers, colliders, LODs and animation data.
 * It then appends summaries of a Container found anywhere beneath the object, and of WearNTear and
 * Piece on the object itself, and logs everything as one info message.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Calsato.Storehouse
{
	internal static class Inspect
	{
		/// <summary>
		/// Climbs parents until it reaches root or the top of the scene, appends root's name (or
		/// "?" when there is no root), then reverses the list. For example, Lid under Chest/Body
		/// with root Chest gives "Chest/Body/Lid", and t == root gives just "Chest".
		/// </summary>
		public static string Path(Transform t, Transform root)
		{
			List<string> parts = new List<string>();
			while (t && t != root) { parts.Add(t.name); t = t.parent; }
			parts.Add(root ? root.name : "?");
			parts.Reverse();
			return string.Join("/", parts);
		}

		public static void Dump(GameObject go, string label)
		{
			// Unity's bool test fails for both null and destroyed objects, so either case logs a
			// warning instead of a report.
			if (!go) { Plugin.Log.LogWarning($"Dump: {label} not found."); return; }
			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"=== {label}: {go.name} ===");
			Walk(go.transform, 0, sb);
			// Passing true also searches inactive children.
			Container c = go.GetComponentInChildren<Container>(true);
			if (c != null)
				sb.AppendLine($"Container '{c.m_name}' {c.m_width}x{c.m_height}, open={(c.m_open ? c.m_open.name : "-")}, closed={(c.m_closed ? c.m_closed.name : "-")}, privacy={c.m_privacy}");
			WearNTear w = go.GetComponent<WearNTear>();
			if (w != null)
				sb.AppendLine($"WearNTear {w.m_materialType}, health {w.m_health}, new={(w.m_new ? w.m_new.name : "-")}, worn={(w.m_worn ? w.m_worn.name : "-")}, broken={(w.m_broken ? w.m_broken.name : "-")}");
			Piece p = go.GetComponent<Piece>();
			if (p != null)
				sb.AppendLine($"Piece '{p.m_name}' groundOnly={p.m_groundOnly} groundPiece={p.m_groundPiece} notOnFloor={p.m_notOnFloor} notOnTilting={p.m_notOnTiltingSurface} station={(p.m_craftingStation ? p.m_craftingStation.name : "-")} "
				+ $"cost={string.Join(",", p.m_resources.Select(r => $"{(r.m_resItem ? r.m_resItem.name : "?")}:{r.m_amount}"))}");
			Plugin.Log.LogInfo(sb.ToString());
		}

		/// <summary>
		/// Each transform gets a header line indented two spaces per depth level, and its detail
		/// lines sit two spaces deeper, so at depth 2 the name has four spaces and its mesh line
		/// six.
		/// </summary>
		private static void Walk(Transform t, int depth, StringBuilder sb)
		{
			string pad = new string(' ', depth * 2);
			GameObject go = t.gameObject;
			sb.Append(pad).Append(t.name).Append(go.activeSelf ? "" : " (inactive)")
				.Append($" layer={LayerMask.LayerToName(go.layer)} pos={t.localPosition:F3} rot={t.localRotation:F3} scale={t.localScale:F3}");
			// The bool filter drops components that come back null or destroyed, and Transform is
			// skipped because every object has one.
			IEnumerable<string> comps = go.GetComponents<Component>().Where(x => x && !(x is Transform)).Select(x => x.GetType().Name);
			sb.Append(" [").Append(string.Join(", ", comps)).AppendLine("]");

			MeshFilter mf = go.GetComponent<MeshFilter>();
			if (mf != null && mf.sharedMesh)
				sb.AppendLine($"{pad}  mesh '{mf.sharedMesh.name}' {mf.sharedMesh.vertexCount} verts, {mf.sharedMesh.subMeshCount} submesh, bounds c={mf.sharedMesh.bounds.center:F3} s={mf.sharedMesh.bounds.size:F3}");
			Renderer r = go.GetComponent<Renderer>();
			if (r != null)
				sb.AppendLine($"{pad}  {r.GetType().Name} enabled={r.enabled} shadows={r.shadowCastingMode} mats=" +
					string.Join(", ", r.sharedMaterials.Select(m => m ? $"{m.name} ({(m.shader ? m.shader.name : "?")})" : "null")));
			foreach (Collider col in go.GetComponents<Collider>())
				sb.AppendLine($"{pad}  " + (col is BoxCollider b ? $"BoxCollider c={b.center:F3} s={b.size:F3} trigger={b.isTrigger}"
					: col is MeshCollider mc ? $"MeshCollider mesh='{(mc.sharedMesh ? mc.sharedMesh.name : "-")}' convex={mc.convex} trigger={mc.isTrigger}"
					: $"{col.GetType().Name} trigger={col.isTrigger}"));
			LODGroup lod = go.GetComponent<LODGroup>();
			if (lod != null)
			{
				LOD[] lods = lod.GetLODs();
				for (int i = 0; i < lods.Length; i++)
					sb.AppendLine($"{pad}  LOD{i} @{lods[i].screenRelativeTransitionHeight:F3}: " +
						string.Join(", ", lods[i].renderers.Where(x => x).Select(x => x.name)));
			}
			Animator anim = go.GetComponent<Animator>();
			if (anim != null)
				sb.AppendLine($"{pad}  Animator controller='{(anim.runtimeAnimatorController ? anim.runtimeAnimatorController.name : "-")}' params=" +
					(anim.runtimeAnimatorController ? string.Join(",", anim.parameters.Select(x => x.name)) : ""));
			Animation animation = go.GetComponent<Animation>();
			if (animation != null)
				sb.AppendLine($"{pad}  Animation clips=" + string.Join(",", animation.Cast<AnimationState>().Select(s => s.name)));

			foreach (Transform child in t) Walk(child, depth + 1, sb);
		}
	}
}
