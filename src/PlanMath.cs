namespace Calsato.Storehouse
{
    using System;

    // UnitPlan's own vectors and maths, so the plan runs without the engine.
    internal readonly struct V2
    {
        public readonly float x, y;
        public V2( float x, float y ) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static V2 operator -( V2 a, V2 b ) => new V2( a.x - b.x, a.y - b.y );
    }

    internal readonly struct V3
    {
        public readonly float x, y, z;
        public V3( float x, float y, float z ) { this.x = x; this.y = y; this.z = z; }
        public static V3 zero => default;
        public static V3 operator +( V3 a, V3 b ) => new V3( a.x + b.x, a.y + b.y, a.z + b.z );
        public static V3 operator /( V3 a, float d ) => new V3( a.x / d, a.y / d, a.z / d );
    }

    /// <summary>
    /// One kind's slice of a shared crate, from Lo to Hi along x; a side with a board between it
    /// and the next slice says so.
    /// </summary>
    internal readonly struct PlanSplit
    {
        public readonly float Lo, Hi;
        public readonly bool LoBoard, HiBoard;
        public PlanSplit( float lo, float hi, bool loBoard, bool hiBoard ) { Lo = lo; Hi = hi; LoBoard = loBoard; HiBoard = hiBoard; }
    }

    /// <summary>
    /// What Mathf does, for the plan: rounding goes half to even, as Mathf.Round does.
    /// </summary>
    internal static class PlanMath
    {
        public static int Max( int a, int b ) => a > b ? a : b;
        public static float Max( float a, float b ) => a > b ? a : b;
        public static int Min( int a, int b ) => a < b ? a : b;
        public static float Min( float a, float b ) => a < b ? a : b;
        public static int Clamp( int v, int lo, int hi ) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01( float v ) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static int CeilToInt( float v ) => (int)Math.Ceiling( v );
        public static int FloorToInt( float v ) => (int)Math.Floor( v );
        public static int RoundToInt( float v ) => (int)Math.Round( v );
        public static float Round( float v ) => (float)Math.Round( v );
    }
}
