// Stand-in for Unity.Mathematics: a 3-component double vector with the members this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double3 : IEquatable<double3>
    {
        public double x, y, z;

        public double3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double3(double v) : this(v, v, v) { }

        public static double3 operator +(double3 a, double3 b) => new double3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static double3 operator -(double3 a, double3 b) => new double3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static double3 operator -(double3 a) => new double3(-a.x, -a.y, -a.z);
        public static double3 operator *(double3 a, double3 b) => new double3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static double3 operator *(double3 a, double b) => new double3(a.x * b, a.y * b, a.z * b);
        public static double3 operator *(double b, double3 a) => a * b;
        public static double3 operator /(double3 a, double b) => new double3(a.x / b, a.y / b, a.z / b);
        public static double3 operator /(double3 a, double3 b) => new double3(a.x / b.x, a.y / b.y, a.z / b.z);
        /// <summary>
        /// Returns a single bool from Equals here, unlike Unity.Mathematics, where == and != on
        /// double3 compare componentwise and return a bool3.
        /// </summary>
        public static bool operator ==(double3 a, double3 b) => a.Equals(b);
        public static bool operator !=(double3 a, double3 b) => !a.Equals(b);

        public bool Equals(double3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is double3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"double3({x}, {y}, {z})";
    }
}
