// Stand-in for Unity.Mathematics: a 3x2 double matrix (two double3 columns) and the double3 conversions this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double3x2 : IEquatable<double3x2>
    {
        public double3 c0, c1;

        public double3x2(double3 c0, double3 c1) { this.c0 = c0; this.c1 = c1; }

        public bool Equals(double3x2 other) => c0.Equals(other.c0) && c1.Equals(other.c1);
        public override bool Equals(object obj) => obj is double3x2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1);
        public override string ToString() => $"double3x2({c0}, {c1})";
    }

    public partial struct double3
    {
        public static double3 zero => default;

        /// <summary>Broadcasts a scalar to all three components.</summary>
        public static implicit operator double3(double v) => new double3(v);

        public static implicit operator double3(float3 v) => new double3(v.x, v.y, v.z);
    }
}
