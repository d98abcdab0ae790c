/*
 * Compares two Color32 values channel by channel, matching only when red, green, blue and alpha
 * are all identical.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    static class Color32Extensions
    {
        public static bool IsEqualTo(this Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }
    }
}
