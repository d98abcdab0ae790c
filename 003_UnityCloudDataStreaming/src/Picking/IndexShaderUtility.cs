/*
 * Caches shader property IDs for the index texture coordinate and two channel selectors, plus
 * one-hot masks that select a single RGBA channel.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Picking
{
    static class IndexShaderUtility
    {
        internal static readonly int k_IndexTexCoordKey = Shader.PropertyToID("_IndexTexCoord");
        internal static readonly int k_Channel0Key = Shader.PropertyToID("_Channel0");
        internal static readonly int k_Channel1Key = Shader.PropertyToID("_Channel1");

        /// <summary>
        /// Indexed by channel number 0 to 3, so entry 2 selects blue.
        /// </summary>
        internal static readonly Vector4[] k_Channels =
        {
            new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1)
        };
    }
}
