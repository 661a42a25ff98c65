using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsato.Storehouse;

// A point or direction in doubles, so reposed arms keep their shape.
internal readonly struct D3
{
    public readonly double x, y, z;
    public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static D3 operator *(D3 a, double f) => new D3(a.x * f, a.y * f, a.z * f);
    public double Dot(D3 b) => x * b.x + y * b.y + z * b.z;
    public D3 Cross(D3 b) => new D3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
    public double Length => Math.Sqrt(Dot(this));
    /// <summary>
    /// A zero vector stays zero.
    /// </summary>
    public D3 Unit => Length > 0 ? this * (1 / Length) : this;
}

// One carved arm object of a figure: its triangle corners (three per face) and their normals.
internal sealed class ArmPart
{
    public string Name;
    public D3[] P, N;
    /// <summary>
    /// What ArmPose.KindOf says: 0 upper arm, 1 forearm, 2 hand; -1 unknown.
    /// </summary>
    public int Kind;
    /// <summary>
    /// 0 left, 1 right.
    /// </summary>
    public int Side;
}

// A part as it is drawn: its corners and normals, and whether its faces need their winding turned.
internal sealed class ArmOut
{
    public ArmPart From;
    public D3[] P, N;
    public bool Flip;
}

// Turns a figure's carved arms into the vanilla armor stand's pose, so its fists hold what the
// stand's hands hold.
internal static class ArmPose
{
    // The stand's joints for kinds 0, 1 and 2, after "Left" or "Right".
    private static readonly string[] joints = { "Arm", "ForeArm", "Hand_Attach" };

    /// <summary>
    /// Sleeves and upper arms turn at the shoulder (0); forearms and wrists at the elbow (1); a
    /// hand object is the hand (2). A name with neither Left nor Right in it is unknown (-1).
    /// </summary>
    public static int KindOf(string name, bool isHandObject, out int side)
    {
        side = name.IndexOf("left", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
            : name.IndexOf("right", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : -1;
        if (side < 0) return -1;
        return isHandObject ? 2 : name.Contains("_upper") || name.Contains("_sleeve") ? 0 : 1;
    }

    /// <summary>
    /// The stand faces +z in its root's space; at the figure it is turned by the figure's yaw, half
    /// a turn more when that would face it away from the figure's side, and scaled by the pose's
    /// Scale. Each kind moves as one piece: its centre onto the middle of its vanilla bone (the
    /// hand onto the hand's attach point), turned so its long axis runs along that bone. The hand
    /// turns as the part before it. A side whose joints the pose lacks stays as carved.
    /// </summary>
    public static List<ArmOut> Repose(List<ArmPart> parts, D3 figurePos, int facing, float yawDeg, VanillaPose vanilla, out string how)
    {
        double deg = yawDeg + (Math.Cos(yawDeg * Math.PI / 180) * facing < 0 ? 180 : 0), yaw = deg * Math.PI / 180;
        // Unity's turn about y: +z goes to (sin, 0, cos).
        D3 Turn(D3 v) => new D3(v.x * Math.Cos(yaw) + v.z * Math.Sin(yaw), v.y, v.z * Math.Cos(yaw) - v.x * Math.Sin(yaw));
        var outs = new List<ArmOut>();
        var said = new List<string>();
        for (int side = 0; side < 2; side++)
        {
            var mine = parts.Where(p => p.Side == side).ToList();
            string name = side == 0 ? "Left" : "Right";
            if (mine.Count == 0) continue;
            if (!joints.All(n => vanilla.Has(name + n)))
            {
                outs.AddRange(mine.Select(p => new ArmOut { From = p, P = p.P, N = p.N }));
                said.Add(name.ToLowerInvariant() + " as carved (its joints are not in the pose)");
                continue;
            }
            var j = joints.Select(n => figurePos + Turn(vanilla.Point(name + n) * vanilla.Scale)).ToArray();
            D3[] to = { (j[0] + j[1]) * 0.5, (j[1] + j[2]) * 0.5, j[2] };
            var kinds = Enumerable.Range(0, 3).Where(k => mine.Any(p => p.Kind == k)).ToList();
            var points = kinds.Select(k => mine.Where(p => p.Kind == k).SelectMany(p => p.P).ToList()).ToList();
            var at = points.Select(ps => ps.Aggregate(new D3(0, 0, 0), (s, v) => s + v) * (1d / ps.Count)).ToList();
            var turns = new (D3 from, D3 onto)[kinds.Count];
            var turned = new List<string>();
            for (int i = 0; i < kinds.Count; i++)
            {
                int k = kinds[i];
                // The long axis points on towards the next kind, or away from the one before.
                D3 on = i + 1 < kinds.Count ? at[i + 1] - at[i] : i > 0 ? at[i] - at[i - 1] : new D3(0, 0, 0);
                turns[i] = k < 2 ? (Axis(points[i], at[i], on), j[k + 1] - j[k]) : i > 0 ? turns[i - 1] : default;
                var (from, onto) = turns[i];
                foreach (var p in mine.Where(p => p.Kind == k))
                    outs.Add(new ArmOut { From = p, P = p.P.Select(v => to[k] + Rotate(v - at[i], from, onto)).ToArray(),
                        N = p.N.Select(v => Rotate(v, from, onto)).ToArray() });
                turned.Add($"{Math.Atan2(from.Unit.Cross(onto.Unit).Length, from.Unit.Dot(onto.Unit)) * 180 / Math.PI:F0}°");
            }
            said.Add($"{name.ToLowerInvariant()} turned {string.Join("/", turned)}");
        }
        how = $"turned {deg:F0}°, " + string.Join(", ", said);
        return outs;
    }

    /// <summary>
    /// The points' long axis about their centre (power iteration), pointing the way start does; zero
    /// when start is.
    /// </summary>
    private static D3 Axis(List<D3> ps, D3 centre, D3 start)
    {
        var v = start.Unit;
        for (int i = 0; i < 20; i++) v = ps.Aggregate(new D3(0, 0, 0), (s, p) => s + (p - centre) * (p - centre).Dot(v)).Unit;
        return v.Dot(start) < 0 ? v * -1 : v;
    }

    /// <summary>
    /// Turns v by the turn that takes the direction from onto the direction onto. A zero, equal or
    /// opposite pair leaves v as it is.
    /// </summary>
    private static D3 Rotate(D3 v, D3 from, D3 onto)
    {
        D3 a = from.Unit, b = onto.Unit, axis = a.Cross(b);
        double sin = axis.Length, cos = a.Dot(b);
        if (sin < 1e-9) return v;
        axis = axis * (1 / sin);
        return v * cos + axis.Cross(v) * sin + axis * (axis.Dot(v) * (1 - cos));
    }
}
