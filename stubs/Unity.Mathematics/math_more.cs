// Stand-in for Unity.Mathematics: more of the static math functions this repo calls (float types, quaternions, component-wise min/max).
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public static float4 mul(float4x4 a, float4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;

        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));

        /// <summary>Rotates a vector by a unit quaternion (v + 2w(q×v) + 2q×(q×v)).</summary>
        public static float3 mul(quaternion q, float3 v)
        {
            var u = q.value.xyz;
            var t = 2 * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static quaternion mul(quaternion a, quaternion b)
        {
            var p = a.value;
            var q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static double3 cross(double3 a, double3 b) => new double3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static double dot(double3 a, double3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static double lengthsq(double3 v) => dot(v, v);

        public static double length(double3 v) => Math.Sqrt(dot(v, v));

        public static double3 min(double3 a, double3 b) => new double3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static double3 max(double3 a, double3 b) => new double3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static double min(double a, double b) => Math.Min(a, b);

        public static double max(double a, double b) => Math.Max(a, b);

        public static float min(float a, float b) => Math.Min(a, b);

        public static float max(float a, float b) => Math.Max(a, b);

        public static double abs(double v) => Math.Abs(v);

        public static float abs(float v) => Math.Abs(v);

        public static double3 abs(double3 v) => new double3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public static double sqrt(double v) => Math.Sqrt(v);

        public static double clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

        public static double degrees(double radians) => radians * (180.0 / Math.PI);

        public static double radians(double degrees) => degrees * (Math.PI / 180.0);
    }
}
