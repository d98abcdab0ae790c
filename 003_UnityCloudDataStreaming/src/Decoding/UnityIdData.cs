/*
 * Bundles an index texture and instance ids with the submesh, texture coordinate, null feature id
 * and channel settings that go with them.
 */
using Unity.Cloud.Common;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class UnityIdData
    {
        public Texture2D IndexTexture;
        public InstanceId[] InstanceIds;
        public int SubMesh;
        public int TexCoord;
        public int NullFeatureId;
        public int[] Channels;

        static readonly int[] k_DefaultChannels = { 0, 1 };

        /// <summary>
        /// A shared fallback holding a black texture and a single InstanceId.None. Its fields are
        /// public and writable, so changing them affects every user.
        /// </summary>
        public static readonly UnityIdData None = new(
            Texture2D.blackTexture,
            new[] { Common.InstanceId.None });

        public UnityIdData(
            Texture2D indexTexture, InstanceId[] instanceIds, int subMesh = 0, int texCoord = 0,
            int nullFeatureId = int.MaxValue, int[] channels = null)
        {
            IndexTexture = indexTexture;
            InstanceIds = instanceIds;
            SubMesh = subMesh;
            TexCoord = texCoord;
            NullFeatureId = nullFeatureId;
            // When channels is null, instances share the static default array {0, 1}, which must
            // therefore not be modified in place.
            Channels = channels?? k_DefaultChannels;
        }
    }
}
