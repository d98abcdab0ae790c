/*
 * Asynchronously parses a fetched resource into a hierarchy node, given a base URI for relative
 * references, and unloads that node later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.HierarchyLoader
{
    interface IHierarchyLoader : ILoader
    {
        Task<IHierarchyNode> LoadAsync(IResourceResponse response, Uri baseUri, CancellationToken cancellationToken);
        Task UnloadAsync(IHierarchyNode data, CancellationToken cancellationToken);
    }
}
