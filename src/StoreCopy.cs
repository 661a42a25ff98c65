/*
 * Holds one copy's placement settings filled by Anchors: offset, rotation, alignment mode, fit
 * parameters, anchoring flags and layer data.
 */
using UnityEngine;

namespace Calsato.Storehouse;

internal sealed class StoreCopy
{
    public Vector3 Offset;
    public Quaternion Rot = Quaternion.identity;
    public Align Align;
    public Vector3 LongTo;
    public Vector3 ThinTo;
    public Fit Fit;
    public Vector3 FitBox;
    public float Longest;
    public float Scale = 1f;
    public bool Bottom, Back;
    public int Layer;
    public float Pitch;
    public bool FitAfterRotation;
}
