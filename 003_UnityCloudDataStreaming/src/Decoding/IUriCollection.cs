/*
 * A sequence of data URIs with a count, a content check, a shared base URI and the resources they
 * require.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Memory;

namespace Unity.Cloud.DataStreaming.Decoding
{
    interface IUriCollection : IEnumerable<DataUri>
    {
        int Count();
        bool HasContent();
        Uri GetBaseUri();
        ResourceRequest? GetRequiredResources();

        IEnumerable<DataUri> Uris { get; }
    }
}
