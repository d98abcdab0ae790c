/*
 * Small double-precision helpers for transform matrices and bounds.
 */
using System.Runtime.CompilerServices;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class StreamingMath
    {
        /// <summary>
        /// Checks only the bottom row, with exact comparisons and no tolerance. Columns 0 to 2 must
        /// have a w of 0, and column 3 must have a w of 1 or -1.
        /// </summary>
        internal static bool ValidTRS(double4x4 matrix)
        {
            return
                matrix.c0.w == 0 &&
                matrix.c1.w == 0 &&
                matrix.c2.w == 0 &&
                math.abs(matrix.c3.w) == 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static double3 HomogeneousTransformVector(this double4x4 matrix, double3 vector)
        {
            var value = math.mul(matrix, new double4(vector, 0));
            return new double3(value.x, value.y, value.z);
        }

        /// <summary>
        /// A size of (2,3,4) gives 24, and a box that is flat on any axis gives 0.
        /// </summary>
        internal static double GetVolume(this DoubleBounds bounds)
        {
            var size = bounds.Size;
            return size.x * size.y * size.z;
        }
    }
}
