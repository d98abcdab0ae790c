// Stand-in for the Cloud SDK's HighPrecision library: conversions between engine and double-precision maths.
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.HighPrecision.Runtime
{
    public static class MathExtensions
    {
        public static Vector3 ToVector3(this double3 value) => new Vector3((float)value.x, (float)value.y, (float)value.z);

        public static double3 ToDouble3(this Vector3 value) => new double3(value.x, value.y, value.z);

        public static double4x4 ToDouble4x4(this Matrix4x4 m) => new double4x4(
            m.m00, m.m01, m.m02, m.m03,
            m.m10, m.m11, m.m12, m.m13,
            m.m20, m.m21, m.m22, m.m23,
            m.m30, m.m31, m.m32, m.m33);
    }
}
