// Stand-in for the Cloud SDK's HighPrecision library: axis-aligned bounds in double precision.
using System;
using Unity.Mathematics;

namespace Unity.Cloud.HighPrecision.Runtime
{
    [Serializable]
    public partial struct DoubleBounds : IEquatable<DoubleBounds>
    {
        public double3 Center;
        public double3 Extents;

        public DoubleBounds(double3 center, double3 size)
        {
            Center = center;
            Extents = size * 0.5;
        }

        public double3 Size => Extents * 2;
        public double3 Min => Center - Extents;
        public double3 Max => Center + Extents;

        public bool Equals(DoubleBounds other) => Center.Equals(other.Center) && Extents.Equals(other.Extents);
        public override bool Equals(object obj) => obj is DoubleBounds other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Center, Extents);
        public override string ToString() => $"DoubleBounds(Center: {Center}, Size: {Size})";
    }
}
