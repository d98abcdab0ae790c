/*
 * Holds a node while it is being processed: its decoded data, base URI and parent, the render
 * object ids gathered for it, and its id once one is assigned.
 */
using Unity.Cloud.DataStreaming.Decoding;
using System.Collections.Generic;
using System;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    class TempNode
    {
        public Uri BaseUri { get; }
        public TempNode ParentNode { get; }
        /// <summary>
        /// Reads ParentNode.Id, so it throws for a node created without a parent.
        /// </summary>
        public NodeId ParentId => ParentNode.Id;
        public NodeData Data { get; set; }
        /// <summary>
        /// Stays NodeId.Null until CreateNodeId or SetNodeId runs.
        /// </summary>
        public NodeId Id { get; private set; } = NodeId.Null;
        public List<RenderObjectId> RenderObjectIds { get; } = new();
        public IUriCollection Loaded { get; set; }

        public TempNode(TempNode parentNode, NodeData data, Uri baseUri)
        {
            ParentNode = parentNode;
            Data = data;
            BaseUri = baseUri;
        }

        public NodeId CreateNodeId(ILoaderActions contentManager)
        {
            // Passes the parent's current Id, which is still NodeId.Null if the parent has not yet
            // been given one.
            Id = contentManager.AddNode(ParentId, Data);
            return Id;
        }

        public void SetNodeId(NodeId nodeId)
        {
            Id = nodeId;
        }
    }
}
