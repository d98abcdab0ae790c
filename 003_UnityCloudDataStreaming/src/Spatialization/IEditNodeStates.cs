/*
 * Combines target and current state editing with per-node flags for whether a node was loaded and
 * whether it has extra tilesets. It also holds a per-node loading cost stored as a
 * ResourceRequest, and adds a node under a parent.
 */
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IEditNodeStates: IEditTargetState, IEditCurrentState
    {
        bool WasLoaded(NodeId nodeId);
        void SetWasLoaded(NodeId nodeId, bool value);

        bool HasExtraTilesets(NodeId nodeId);
        void SetHasExtraTilesets(NodeId nodeId, bool value);

        ResourceRequest GetLoadingCost(NodeId nodeId);
        void SetLoadingCost(NodeId nodeId, ResourceRequest cost);

        NodeId AddNode(NodeId parentId, NodeData data);
    }
}
