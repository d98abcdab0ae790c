/*
 * Byte range for a resource request; the default value has both Offset and Length set to zero.
 */
namespace Unity.Cloud.DataStreaming.Provider
{
    readonly struct ResourceRequestOptions
    {
        public ResourceRequestOptions(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public readonly long Offset;

        public readonly long Length;
    }
}
