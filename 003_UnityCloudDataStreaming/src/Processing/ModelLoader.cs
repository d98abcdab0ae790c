/*
 * Loads the streamed content of a model node by node and gives back the ids of the render objects
 * it creates. The constructor registers this loader with the content manager and gives a loader
 * selector two loaders, one for HLOD content and one for glTF content. LoadNodeAsync wraps a
 * node's data in a temporary node and runs it through hierarchy loader queues, which call the
 * selector. GetBounds starts a shared load when a node's bounds are unknown, and Unload drops that
 * shared load. AddTopLevelNode fetches a URI and adds a node with unknown bounds under the content
 * manager's root node.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.GltfLoader;
using Unity.Cloud.DataStreaming.HierarchyLoader;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Class used for loading a model.
    /// </summary>
    internal sealed class ModelLoader : IModelLoader, INodeContentLoader, IDisposable
    {
        /// <summary>
        /// Guards only m_LoadTasks; the loading work itself runs outside the lock.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly INodeContentManager m_ContentManager;
        private readonly Unity.Cloud.DataStreaming.Spatialization.INodeDataGetter m_NodeDataGetter;
        private readonly Unity.Cloud.DataStreaming.Spatialization.IEditNodeStates m_EditNodeStates;
        private readonly ILoaderSelector m_LoaderSelector;
        private bool m_Disposed;

        /// <summary>
        /// Holds loads started through GetLoadRootContentTask, keyed by node. Finished tasks stay
        /// here until Unload, so later calls get the stored result.
        /// </summary>
        private readonly Dictionary<NodeId, Task<IReadOnlyCollection<RenderObjectId>>> m_LoadTasks = new Dictionary<NodeId, Task<IReadOnlyCollection<RenderObjectId>>>();


        public bool DebugMode { get; set; }
        public bool ReachChildrenWithContent { get; set; }

        public ModelLoader(ModelSource model,
            INodeContentManager contentManager,
            INodeDataGetter nodeDataGetter,
            IExpansionProvider expansionProvider,
            IEditNodeStates editNodeStates,
            IEditCurrentState currentState,
            StreamingMaterialFactory materialFactory)
        {
            Id = model.Id;
            m_ContentManager = contentManager;
            m_NodeDataGetter = nodeDataGetter;
            m_EditNodeStates = editNodeStates;
            contentManager.RegisterLoader(model.Id, this);

            m_LoaderSelector = new LoaderSelector(Id, contentManager, expansionProvider, currentState, model.Provider);

            {
                // Each loader is registered with the data types it reports supporting.
                var hlodLoader = new HlodContentLoader(Id, contentManager.ScheduleTask);
                var loader = new LoaderRegistry(hlodLoader, hlodLoader.SupportedDataTypes);
                m_LoaderSelector.RegisterLoader(loader);
            }

            {
                var gltfLoader = new GltfContentLoader(Id, materialFactory, model.Provider, model.LightingType, model.TextureSettings);
                var loader = new LoaderRegistry(gltfLoader, gltfLoader.SupportedDataTypes);
                m_LoaderSelector.RegisterLoader(loader);
            }
        }

        /// <summary>
        /// A second call returns early; only the loader selector is released.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed)
                return;

            m_Disposed = true;
            Dispose(true);
        }

        void Dispose(bool disposing)
        {
            if (disposing)
                m_LoaderSelector.Dispose();
        }

        public async Task<IReadOnlyCollection<RenderObjectId>> LoadNodeAsync(NodeId nodeId, NodeData data)
        {
            Task<IReadOnlyCollection<RenderObjectId>> loadTask;
            lock (m_Lock)
                loadTask = m_LoadTasks.GetValueOrDefault(nodeId);

            // A load started through GetLoadRootContentTask for this node is awaited and its
            // result reused, so content is not decoded twice; a failed one is loaded again.
            if (loadTask != null && !loadTask.IsFaulted)
                return await loadTask;

            // A node that already has render objects is returned as it is, without loading.
            if (data.RenderObjectIds != null && data.RenderObjectIds.Count > 0)
                return data.RenderObjectIds;

            // The base URI of the node's URIs is given to the temporary node as its loading
            // directory.
            var loadingDirectoryUri = data.Uris.GetBaseUri();
            var tempNode = new TempNode(null, data, loadingDirectoryUri);
            tempNode.SetNodeId(nodeId);

            // The queues are rooted at nodeId and use the selector's LoadAsync for each node. The
            // node is queued for loading and then for adding, and Process is awaited before the
            // ids are read back from the temporary node.
            var loaderQueue = new HierarchyContentLoaderQueues(m_ContentManager, nodeId,
                m_LoaderSelector.LoadAsync,
                ReachChildrenWithContent,
                DebugMode);

            loaderQueue.EnqueueLoadingNode(tempNode);
            loaderQueue.EnqueueAddNode(tempNode);
            await loaderQueue.Process();

            return tempNode.RenderObjectIds;
        }

        public void Unload(NodeId nodeId)
        {
            // A load started through GetLoadRootContentTask is forgotten, so the next load starts afresh.
            lock (m_Lock)
                m_LoadTasks.Remove(nodeId);
            // UnloadAsync is not awaited, so Unload returns before the unloading finishes.
            m_LoaderSelector.UnloadAsync(nodeId);
        }

        /// <summary>
        /// LoadNodeAsync is started while the lock is held. Its own lookup takes the same lock
        /// again on this thread and finds no entry yet, because the task is stored only after the
        /// call returns. So it loads instead of waiting on itself.
        /// </summary>
        Task<IReadOnlyCollection<RenderObjectId>> GetLoadRootContentTask(NodeId nodeId, NodeData nodeData)
        {
            lock (m_Lock)
            {
                // A failed load is not shared; it is replaced by a new one.
                if (m_LoadTasks.TryGetValue(nodeId, out var task) && !task.IsFaulted)
                    return task;

                return m_LoadTasks[nodeId] = LoadNodeAsync(nodeId, nodeData);
            }
        }

        public async Task<DoubleBounds> GetBounds(NodeId nodeId, NodeData data)
        {
            // Known bounds are returned at once, with no load.
            var bounds = data.AbsoluteBounds;
            if (!bounds.IsEmpty)
                return bounds;

            // If we don't know the bounds, we need to load the node to get it
            await GetLoadRootContentTask(nodeId, data);
            // After the load, the bounds are read again through the node data getter, because data
            // still holds the empty bounds.
            return m_NodeDataGetter.GetNodeData(nodeId).AbsoluteBounds;
        }

        /// <inheritdoc/>
        public ModelStreamId Id { get; }

        /// <inheritdoc/>
        public async Task<NodeId> AddTopLevelNode(double4x4 transform, float detailMultiplier,
            Func<CancellationToken, Task<Uri>> uriGetter, RefinementMode refinementMode, CancellationToken cancellationToken)
        {
            // When the getter yields null, the node is still added, with null Uris. The token
            // reaches only the getter.
            var uris = await GetTopLevelUrisAsync(uriGetter, cancellationToken);

            var nodeData = new NodeData
            {
                AbsoluteBounds = DoubleBounds.Empty, // No bounds as it is unknown
                AlwaysExpand = false,
                DetailMultiplier = detailMultiplier,
                GeometricError = 0,
                ModelStreamId = Id,
                ParentId = NodeId.Null,
                RootId = NodeId.Null,
                RefinementMode = refinementMode,
                Transform = transform,
                Uris = uris,
                RenderObjectIds = null
            };

            // The new node has empty bounds, so the first GetBounds call on it triggers a load.
            return m_EditNodeStates.AddNode(m_ContentManager.GetRootNode(), nodeData);
        }

        private static async Task<IUriCollection> GetTopLevelUrisAsync(Func<CancellationToken, Task<Uri>> uriGetter, CancellationToken cancellationToken)
        {
            var uri = await uriGetter(cancellationToken);
            // A single-entry collection, or null when no URI was returned.
            return uri == null ? null : new UriCollection(new[] {uri});
        }
    }
}
