/*
 * Raw mesh buffers: vertex count, attribute layout and packed vertex bytes, plus index count,
 * format and bytes.
 */
using UnityEngine.Rendering;

namespace Unity.Cloud.DataStreaming.Decoding
{
    struct MeshData
    {
        public int VertexCount;
        public VertexAttributeDescriptor[] VertexAttributes;
        public byte[] VertexData;

        public int IndexCount;
        public IndexFormat IndexFormat;
        public byte[] IndexData;
    }
}
