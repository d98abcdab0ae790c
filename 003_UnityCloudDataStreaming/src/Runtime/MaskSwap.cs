/*
 * An immutable record of one mask change: the current mask, the mask to replace it, the new
 * texture coordinate and the material wrapper involved. All values are fixed at construction.
 */
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Runtime
{
    readonly struct MaskSwap
    {
        public MaskSwap(IndexMask currentMask, IndexMask newMask, float newTextureCoord, StreamingMaterialWrapper material)
        {
            CurrentMask = currentMask;
            NewMask = newMask;
            NewTextureCoord = newTextureCoord;
            Material = material;
        }

        public IndexMask CurrentMask { get; }
        public IndexMask NewMask { get; }
        public float NewTextureCoord { get; }
        public StreamingMaterialWrapper Material { get; }
    }
}
