// Stand-in for Unity.Mathematics: a column-major 4x4 float matrix with the members this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;

        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        /// <summary>Narrows a double matrix to single precision, column by column.</summary>
        public static explicit operator float4x4(double4x4 m) => new float4x4((float4)m.c0, (float4)m.c1, (float4)m.c2, (float4)m.c3);

        public static bool operator ==(float4x4 a, float4x4 b) => a.Equals(b);
        public static bool operator !=(float4x4 a, float4x4 b) => !a.Equals(b);
        public bool Equals(float4x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object obj) => obj is float4x4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"float4x4({c0}, {c1}, {c2}, {c3})";
    }

    public partial struct double4
    {
        public static implicit operator double4(float4 v) => new double4(v.x, v.y, v.z, v.w);
    }

    public partial struct double4x4
    {
        /// <summary>Widens a float matrix to double precision.</summary>
        public static implicit operator double4x4(float4x4 m) => new double4x4(m.c0, m.c1, m.c2, m.c3);
    }
}
