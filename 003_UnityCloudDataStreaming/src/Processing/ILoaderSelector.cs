/*
 * Declares a disposable component that registers loaders, unloads a node, and loads a node's
 * content from a resource response into a render object id.
 */
using System;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Provider;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface ILoaderSelector : IDisposable
    {
        Task<RenderObjectId> LoadAsync(NodeId nodeId, TempNode node, bool forceRootCreation, HierarchyContentLoaderQueues queues, IResourceResponse response);
        Task UnloadAsync(NodeId nodeId);
        void RegisterLoader(LoaderRegistry loader);
    }
}
