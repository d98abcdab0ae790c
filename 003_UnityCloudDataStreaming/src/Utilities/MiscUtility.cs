using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Collections;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class MiscUtility
    {
        /// <summary>
        /// Calculate the corner points of a box.
        /// </summary>
        /// <param name="bounds"> The bounds to evaluate.</param>
        /// <param name="corners"> The container that will hold the corners. Must have size of at least 8.</param>
        public static void CalculateCorners(DoubleBounds bounds, Span<double3> corners)
        {
            var extents = bounds.Extents;

            corners[0] = bounds.Center + new double3(-extents.x, -extents.y, -extents.z);
            corners[1] = bounds.Center + new double3(extents.x, -extents.y, -extents.z);
            corners[2] = bounds.Center + new double3(extents.x, -extents.y, extents.z);
            corners[3] = bounds.Center + new double3(-extents.x, -extents.y, extents.z);
            corners[4] = bounds.Center + new double3(-extents.x, extents.y, -extents.z);
            corners[5] = bounds.Center + new double3(extents.x, extents.y, -extents.z);
            corners[6] = bounds.Center + new double3(extents.x, extents.y, extents.z);
            corners[7] = bounds.Center + new double3(-extents.x, extents.y, extents.z);
        }

        [BurstCompile(CompileSynchronously = true)]
        public static DoubleBounds CalculateBounds(DoubleBounds bounds, double4x4 transform)
        {
            var worldBounds = CalculateBoundsAsMatrix(bounds, transform);
            var min = worldBounds.c0;
            var max = worldBounds.c1;
            return new DoubleBounds((min + max) / 2, max - min);
        }

        [BurstCompile(CompileSynchronously = true)]
        public static double3x2 CalculateBoundsAsMatrix(DoubleBounds bounds, double4x4 transform)
        {
            Span<double3> corners = stackalloc double3[8];
            CalculateCorners(bounds, corners);

            double3x2 result = new(new(double.MaxValue), new(double.MinValue));
            foreach (var corner in corners)
            {
                var transformedCorner = math.mul(transform, new double4(corner, 1)).xyz;
                result.c0 = math.min(result.c0, transformedCorner);
                result.c1 = math.max(result.c1, transformedCorner);
            }
            return result;
        }

#if UNITY_EDITOR
        [UnityEditor.Callbacks.DidReloadScripts]
        static void DidReload()
        {
            Streaming.ApplicationQuitting = false;
        }
#endif

        internal static void DisplayGameObject(this UnityEngine.Object gameObject, bool visible)
        {
            var flags = visible ? UnityEngine.HideFlags.DontSave : (UnityEngine.HideFlags.HideInHierarchy | UnityEngine.HideFlags.HideInInspector | UnityEngine.HideFlags.DontSave);
            gameObject.hideFlags = flags;
        }
    }
}
