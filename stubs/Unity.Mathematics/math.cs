// Stand-in for Unity.Mathematics: the static math functions this repo calls.
namespace Unity.Mathematics
{
    public static partial class math
    {
        public static double4 mul(double4x4 a, double4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;

        public static double4x4 mul(double4x4 a, double4x4 b) => new double4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
    }
}
