// Stand-in for the Cloud SDK's HighPrecision library: splitting a double-precision matrix into translation, rotation and scale.
using System;
using Unity.Mathematics;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;

namespace Unity.Cloud.HighPrecision
{
    public static class HPMath
    {
        const double k_Epsilon = 1e-6;
        /// <summary>Largest cosine between two columns still taken as perpendicular.</summary>
        const double k_PerpendicularTolerance = 1e-3;

        /// <summary>
        /// True when the matrix is a finite translation, rotation and non-zero scale: its last row is
        /// (0, 0, 0, 1) and its first three columns are perpendicular.
        /// </summary>
        public static bool ValidTRS(double4x4 matrix)
        {
            var columns = new[] { matrix.c0, matrix.c1, matrix.c2, matrix.c3 };
            foreach (var c in columns)
            {
                if (!IsFinite(c.x) || !IsFinite(c.y) || !IsFinite(c.z) || !IsFinite(c.w))
                    return false;
            }

            if (Math.Abs(matrix.c0.w) > k_Epsilon || Math.Abs(matrix.c1.w) > k_Epsilon || Math.Abs(matrix.c2.w) > k_Epsilon || Math.Abs(matrix.c3.w - 1) > k_Epsilon)
                return false;

            double3 x = matrix.c0.xyz, y = matrix.c1.xyz, z = matrix.c2.xyz;
            double lx = math.length(x), ly = math.length(y), lz = math.length(z);
            if (lx < k_Epsilon || ly < k_Epsilon || lz < k_Epsilon)
                return false;

            return Math.Abs(math.dot(x, y)) < k_PerpendicularTolerance * lx * ly
                && Math.Abs(math.dot(y, z)) < k_PerpendicularTolerance * ly * lz
                && Math.Abs(math.dot(z, x)) < k_PerpendicularTolerance * lz * lx;
        }

        /// <summary>
        /// Splits the matrix into translation, rotation and scale; a mirroring matrix (negative
        /// determinant) gets a negative x scale.
        /// </summary>
        public static void GetTRS(double4x4 matrix, ref double3 translation, ref quaternion rotation, ref float3 scale)
        {
            double3 x = matrix.c0.xyz, y = matrix.c1.xyz, z = matrix.c2.xyz;
            var s = new double3(math.length(x), math.length(y), math.length(z));
            if (math.dot(math.cross(x, y), z) < 0)
                s.x = -s.x;

            translation = matrix.c3.xyz;
            scale = new float3((float)s.x, (float)s.y, (float)s.z);
            rotation = s.y != 0 && s.z != 0
                ? Quaternion.LookRotation((z / s.z).ToVector3(), (y / s.y).ToVector3())
                : quaternion.identity;
        }

        static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
