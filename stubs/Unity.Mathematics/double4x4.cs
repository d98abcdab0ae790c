// Stand-in for Unity.Mathematics: a column-major 4x4 double matrix with the members this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct double4x4 : IEquatable<double4x4>
    {
        public double4 c0, c1, c2, c3;

        public static readonly double4x4 identity = new double4x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public double4x4(double4 c0, double4 c1, double4 c2, double4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        /// <summary>Arguments are given row by row.</summary>
        public double4x4(double m00, double m01, double m02, double m03,
                         double m10, double m11, double m12, double m13,
                         double m20, double m21, double m22, double m23,
                         double m30, double m31, double m32, double m33)
        {
            c0 = new double4(m00, m10, m20, m30);
            c1 = new double4(m01, m11, m21, m31);
            c2 = new double4(m02, m12, m22, m32);
            c3 = new double4(m03, m13, m23, m33);
        }

        /// <summary>
        /// This stub's == returns one bool for the whole matrix, while Unity.Mathematics compares
        /// component by component and returns a bool4x4.
        /// </summary>
        public static bool operator ==(double4x4 a, double4x4 b) => a.Equals(b);
        public static bool operator !=(double4x4 a, double4x4 b) => !a.Equals(b);
        public bool Equals(double4x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object obj) => obj is double4x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"double4x4({c0}, {c1}, {c2}, {c3})";
    }
}
