/*
 * Plain data holders: a crop layout's optional scale, longest extent and stacks of placements, and
 * a storage unit's position, box, names, rotations, group index and copies.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse {
internal sealed class CropLayout {
	public float? Scale;
	public float Longest;
	public readonly List<List<(Vector3, Quaternion)>> Stacks = new List<List<(Vector3, Quaternion)>>();
}

internal sealed class StoreUnit {
	public Vector3 Pos;
	public Vector3 Box;
	public string Demo;
	public string Kind;
	public Dictionary<string, Quaternion> ItemRot;
	public string Item;
	public Quaternion Rot = Quaternion.identity;
	public int Group = -1;
	public readonly List<StoreCopy> Copies = new List<StoreCopy>();
}
}
