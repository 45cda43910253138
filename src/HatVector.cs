/*
 * Immutable float vector used while generating the hat's geometry, with arithmetic operators, dot
 * and cross products, and interpolation. Normalized returns Zero instead of dividing by a
 * near-zero length, so degenerate input gives zero directions rather than NaN.
 */
using System;

namespace CaptainsHat;

// Value-type 3-vector for build-time math, independent of UnityEngine.

internal readonly struct HatVector
{
    internal readonly float X, Y, Z;

    internal HatVector(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    internal static readonly HatVector Zero = new(0f, 0f, 0f);
    internal static readonly HatVector Right = new(1f, 0f, 0f);
    internal static readonly HatVector Up = new(0f, 1f, 0f);
    internal static readonly HatVector Forward = new(0f, 0f, 1f);

    internal float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

    internal HatVector Normalized
    {
        get
        {
            float length = Length;
            // For example, (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
            return length > 1e-9f ? this / length : Zero;
        }
    }

    public static HatVector operator +(HatVector a, HatVector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static HatVector operator -(HatVector a, HatVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static HatVector operator -(HatVector a) => new(-a.X, -a.Y, -a.Z);
    public static HatVector operator *(HatVector a, float k) => new(a.X * k, a.Y * k, a.Z * k);
    public static HatVector operator *(float k, HatVector a) => a * k;
    public static HatVector operator /(HatVector a, float k) => new(a.X / k, a.Y / k, a.Z / k);

    internal static float Dot(HatVector a, HatVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Cross(Right, Up) returns Forward.
    /// </summary>
    internal static HatVector Cross(HatVector a, HatVector b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// t is not clamped, so values outside 0 to 1 extrapolate.
    /// </summary>
    internal static HatVector Lerp(HatVector a, HatVector b, float t) => a + (b - a) * t;

    /// <summary>
    /// Prints at most four decimal places, with trailing zeros dropped.
    /// </summary>
    public override string ToString() => $"({X:0.####}, {Y:0.####}, {Z:0.####})";
}
