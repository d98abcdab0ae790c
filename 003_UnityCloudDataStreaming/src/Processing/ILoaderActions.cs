/*
 * Declares the operations a loader may perform. It can add, update and remove nodes, allocate and
 * dispose render instances, and change their visibility. It can also create metadata for a node
 * and queue an action.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface ILoaderActions
    {
        NodeId AddNode(NodeId parent, in NodeData data);
        RenderObjectId AllocateInstance(RenderObjectData renderObjectData);
        void DisposeInstance(RenderObjectId instanceId);
        StreamingMetadata InitializeMetadata(NodeId nodeId);
        void QueueAction(Action action);
        void RemoveNode(NodeId nodeId);
        void UpdateVisibility(RenderObjectId renderObjectId, bool visibility);
        void UpdateNode(NodeId nodeId, NodeData data);
    }
}
