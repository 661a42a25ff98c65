using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>A rough stack looks much more realistic when pieces do not share an edge or angle. The turn is
///   random per piece but computed the same on every frame (same store, same place, same turn), so it is
///   never a pose change and the cost does not depend on the camera.</summary>
internal static class Jitter
{
    /// <summary>A turn in [-max, max] degrees for this piece, repeatable across frames and runs.</summary>
    public static float Degrees(Vector3 store, int place, float max)
    {
        // Positions are rounded to tenths so tiny float drift in a store's position keeps the same
        // turn. Overflow wraps, and the last constant needs unchecked because it exceeds
        // int.MaxValue.
        int h = UnityEngine.Mathf.RoundToInt(store.x * 10) * 73856093 ^ UnityEngine.Mathf.RoundToInt(store.y * 10) * 19349663
              ^ UnityEngine.Mathf.RoundToInt(store.z * 10) * 83492791 ^ (place * unchecked((int)2654435761));
        h = (h ^ (h >> 13)) * 1274126177;
        // The low 16 bits are mapped to [-1, 1]: 0 gives -max and 0xFFFF gives +max.
        return (((h ^ (h >> 16)) & 0xFFFF) / 65535f * 2f - 1f) * max;
    }

    /// <summary>The pose turned about the centre of the piece's own box, so any angle still sits over the
    ///   same spot.</summary>
    public static Matrix4x4 Turn(Matrix4x4 at, Bounds local, float degrees)
    {
        Vector3 centre = at.MultiplyPoint3x4(local.center);
        // Applied right to left: the pose, then a shift of the centre to the origin, a world-Y
        // turn, and a shift back.
        return Matrix4x4.Translate(centre) * Matrix4x4.Rotate(Quaternion.Euler(0, degrees, 0))
             * Matrix4x4.Translate(-centre) * at;
    }
}
