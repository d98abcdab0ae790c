/*
 * Runs the loading of a node tree in two phases. First it drains a queue of nodes whose content
 * must be loaded, awaiting each load one at a time, and then it drains a queue of nodes that still
 * need an id. The load step hands this object to the LoadAsync delegate, so a load can enqueue
 * further nodes while processing is under way.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    sealed class HierarchyContentLoaderQueues : IHierarchyContentLoaderQueues
    {
        readonly Queue<TempNode> m_LoadQueue = new Queue<TempNode>();
        readonly Queue<TempNode> m_AddNodeQueue = new Queue<TempNode>();
        readonly NodeId m_CurrentNodeId;
        readonly ILoaderActions m_LoaderActions;
        readonly LoadAsync m_LoadAsync;
        readonly bool m_ReachChildrenWithContent;
        readonly bool m_DebugMode;

        public HierarchyContentLoaderQueues(ILoaderActions loaderActions, NodeId nodeId, LoadAsync loadAsync, bool reachChildrenWithContent, bool debugMode)
        {
            m_LoaderActions = loaderActions;
            m_CurrentNodeId = nodeId;
            m_ReachChildrenWithContent = reachChildrenWithContent;
            m_LoadAsync = loadAsync;
            m_DebugMode = debugMode;
        }

        public void EnqueueLoadingNode(TempNode node)
        {
            m_LoadQueue.Enqueue(node);
        }

        public void EnqueueAddNode(TempNode node)
        {
            m_AddNodeQueue.Enqueue(node);
        }

        public async Task Process()
        {
            // Count is rechecked on every pass, so nodes enqueued by a running load are also
            // processed before the add phase begins.
            while (m_LoadQueue.Count > 0)
            {
                await ProcessLoadNodeAsync(m_LoadQueue.Dequeue());
            }

            while (m_AddNodeQueue.Count > 0)
            {
                ProcessAddNode(m_AddNodeQueue.Dequeue());
            }
        }

        async Task ProcessLoadNodeAsync(TempNode tempNode)
        {
            var data = tempNode.Data;
            // A node that already has render objects is skipped. When RenderObjectIds is null, the
            // lifted comparison is false and loading continues.
            if (data.RenderObjectIds?.Count > 0)
                return;

            // Debug mode loads even nodes without content.
            if (data.Uris.HasContent() || m_DebugMode)
            {
                // The comparison is by identity, so a node is reloaded only when its Uris
                // collection is replaced by a new object. Recording Loaded before the await keeps
                // a re-entrant pass over the same node from starting a second load.
                if(!ReferenceEquals(tempNode.Loaded, data.Uris))
                {
                    tempNode.Loaded = data.Uris;

                    // m_DebugMode is passed as forceRootCreation.
                    var renderObjectId = await m_LoadAsync.Invoke(m_CurrentNodeId, tempNode, m_DebugMode, this);
                    tempNode.RenderObjectIds.Add(renderObjectId);
                }
            }
        }

        void ProcessAddNode(TempNode tempNode)
        {
            // Only nodes without an id get one, so a node enqueued twice is given an id once.
            if (tempNode.Id == NodeId.Null)
            {
                tempNode.CreateNodeId(m_LoaderActions);
            }
        }

        /// <summary>
        /// The response parameter is optional and defaults to null.
        /// </summary>
        public delegate Task<RenderObjectId> LoadAsync(NodeId nodeId, TempNode node, bool forceRootCreation, HierarchyContentLoaderQueues queues, IResourceResponse response = null);
    }
}
