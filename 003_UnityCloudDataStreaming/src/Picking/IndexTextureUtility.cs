/*
 * Splits a pickable ID into two byte-sized normalized floats for a shader, and rebuilds pickable
 * and index IDs from a rendered pixel.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Picking
{
    static class IndexTextureUtility
    {
        /// <summary>
        /// Alpha is the high byte and blue the low one, so a=1, b=2 gives 258.
        /// </summary>
        internal static PickableId DecodePickableId(Color32 color) { return new PickableId((color.a << 8) + color.b); }

        internal static int DecodeIndexId(Color32 color) { return (color.g << 8) + color.r; }

        internal static void EncodePickableId(PickableId pickableId, out float msb, out float lsb)
        {
            msb = ((pickableId.Id >> 8) & 255) / 255f;
            lsb = (pickableId.Id & 255) / 255f;
        }
    }
}
