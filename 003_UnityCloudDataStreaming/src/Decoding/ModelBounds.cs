/*
 * Immutable pairing of a model stream id with its double-precision bounds; both values are fixed
 * once at construction.
 */
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Decoding
{
    readonly struct ModelBounds
    {
        public ModelBounds(ModelStreamId id, DoubleBounds bounds)
        {
            Id = id;
            Bounds = bounds;
        }

        public ModelStreamId Id { get; }
        public DoubleBounds Bounds { get; }
    }
}
