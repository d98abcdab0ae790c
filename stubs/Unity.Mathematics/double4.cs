// Stand-in for Unity.Mathematics: a 4-component double vector with the members this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double4 : IEquatable<double4>
    {
        public double x, y, z, w;

        public double4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public double4(double3 xyz, double w) : this(xyz.x, xyz.y, xyz.z, w) { }

        /// <summary>
        /// Read-only here, while in Unity.Mathematics the xyz swizzle also has a setter for the
        /// first three components.
        /// </summary>
        public double3 xyz => new double3(x, y, z);

        public static double4 operator +(double4 a, double4 b) => new double4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static double4 operator *(double4 a, double b) => new double4(a.x * b, a.y * b, a.z * b, a.w * b);

        public bool Equals(double4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is double4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"double4({x}, {y}, {z}, {w})";
    }
}
