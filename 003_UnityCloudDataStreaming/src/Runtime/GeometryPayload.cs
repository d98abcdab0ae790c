/*
 * Points at a byte range of a resource: a URI string plus the offset and length requested when the
 * geometry loads.
 */
using System;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Geometry reference used for geometry loading.
    /// </summary>
    public readonly struct GeometryPayload
    {
        internal readonly string Uri;
        internal readonly long Offset;
        internal readonly long Length;

        public GeometryPayload(string uri, long offset, long length)
        {
            Uri = uri;
            Offset = offset;
            Length = length;
        }
    }
}
