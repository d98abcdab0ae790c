// Stand-in for the Cloud SDK's HighPrecision library: axis-aligned bounds and rays in double precision.
using System;
using Unity.Mathematics;

namespace Unity.Cloud.HighPrecision.Runtime
{
    [Serializable]
    public partial struct DoubleBounds : IEquatable<DoubleBounds>
    {
        public double3 Center;
        public double3 Extents;

        /// <summary>
        /// Bounds holding nothing: negative extents. A union with them gives the other bounds.
        /// </summary>
        public static DoubleBounds Empty => new DoubleBounds { Extents = new double3(-1, -1, -1) };

        public DoubleBounds(double3 center, double3 size)
        {
            Center = center;
            Extents = size * 0.5;
        }

        public bool IsEmpty => Extents.x < 0 || Extents.y < 0 || Extents.z < 0;
        public double3 Size => Extents * 2;
        public double3 Min => Center - Extents;
        public double3 Max => Center + Extents;

        public static DoubleBounds Union(DoubleBounds a, DoubleBounds b)
        {
            if (a.IsEmpty)
                return b;
            if (b.IsEmpty)
                return a;
            var min = math.min(a.Min, b.Min);
            var max = math.max(a.Max, b.Max);
            return new DoubleBounds((min + max) * 0.5, max - min);
        }

        /// <summary>
        /// The axis-aligned bounds of these bounds transformed by the affine part (3x4) of a matrix.
        /// </summary>
        public static DoubleBounds Transform3x4(DoubleBounds bounds, double4x4 transform)
        {
            if (bounds.IsEmpty)
                return bounds;
            var center = math.mul(transform, new double4(bounds.Center, 1)).xyz;
            var e = bounds.Extents;
            var extents = Abs(transform.c0.xyz) * e.x + Abs(transform.c1.xyz) * e.y + Abs(transform.c2.xyz) * e.z;
            return new DoubleBounds(center, extents * 2);
        }

        public static explicit operator DoubleBounds(UnityEngine.Bounds bounds) =>
            new DoubleBounds(new double3(bounds.center.x, bounds.center.y, bounds.center.z), new double3(bounds.size.x, bounds.size.y, bounds.size.z));

        static double3 Abs(double3 v) => new double3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public bool Equals(DoubleBounds other) => Center.Equals(other.Center) && Extents.Equals(other.Extents);
        public override bool Equals(object obj) => obj is DoubleBounds other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Center, Extents);
        public override string ToString() => $"DoubleBounds(Center: {Center}, Size: {Size})";
    }

    /// <summary>
    /// <see cref="DoubleBounds"/> in a form that serializes as plain fields.
    /// </summary>
    [Serializable]
    public struct SerializableDoubleBounds
    {
        public double3 Center;
        public double3 Extents;

        public static implicit operator SerializableDoubleBounds(DoubleBounds bounds) => new SerializableDoubleBounds { Center = bounds.Center, Extents = bounds.Extents };
        public static implicit operator DoubleBounds(SerializableDoubleBounds bounds) => new DoubleBounds { Center = bounds.Center, Extents = bounds.Extents };
    }

    /// <summary>
    /// A ray in double precision.
    /// </summary>
    public struct DoubleRay
    {
        public double3 Origin;
        public double3 Direction;

        public DoubleRay(double3 origin, double3 direction)
        {
            Origin = origin;
            Direction = direction;
        }

        /// <summary>The point at <paramref name="distance"/> along the ray.</summary>
        public double3 GetPoint(double distance) => Origin + Direction * distance;
    }
}
