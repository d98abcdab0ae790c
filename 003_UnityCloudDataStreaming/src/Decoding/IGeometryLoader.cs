/*
 * Asynchronously decodes a fetched resource into render object data, given a base URI, and later
 * unloads that data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Provider;

namespace Unity.Cloud.DataStreaming.Decoding
{
    interface IGeometryLoader : ILoader
    {
        Task<RenderObjectData> LoadAsync(IResourceResponse response, Uri baseUri, CancellationToken cancellationToken);

        Task UnloadAsync(RenderObjectData data, CancellationToken cancellationToken);
    }
}
