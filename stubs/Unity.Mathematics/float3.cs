// Stand-in for Unity.Mathematics: 3- and 4-component float vectors with the members this repo calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3 : IEquatable<float3>
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) : this(v, v, v) { }

        public static float3 zero => default;

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float b, float3 a) => a * b;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        /// <summary>
        /// This stub's == returns one bool for the whole vector, while Unity.Mathematics compares
        /// component by component and returns a bool3.
        /// </summary>
        public static bool operator ==(float3 a, float3 b) => a.Equals(b);
        public static bool operator !=(float3 a, float3 b) => !a.Equals(b);

        /// <summary>Narrows a double vector to single precision.</summary>
        public static explicit operator float3(double3 v) => new float3((float)v.x, (float)v.y, (float)v.z);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public partial struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }

        public float3 xyz => new float3(x, y, z);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);

        public static explicit operator float4(double4 v) => new float4((float)v.x, (float)v.y, (float)v.z, (float)v.w);

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is float4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}
