/*
 * Pairs a URI with an optional data type, null by default, and a settable, nullable record of the
 * resources it requires.
 */
using System;
using Unity.Cloud.DataStreaming.Memory;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class DataUri
    {
        public ResourceRequest? RequiredResources { get; set; }
        public DataType Type { get; }
        public Uri Uri { get; }

        public DataUri(Uri uri, DataType type = null)
        {
            Uri = uri;
            Type = type;
        }
    }
}
