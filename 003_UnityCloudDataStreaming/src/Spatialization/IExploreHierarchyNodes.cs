/*
 * Declares navigation of the node tree: the root node, parent and children lookups, whether a node
 * has children, and whether a node exists. GetChildren takes a caller-supplied list for its
 * result.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IExploreHierarchyNodes
    {
        NodeId RootNode { get; }
        bool NodeHasChildren(NodeId nodeId);
        void GetChildren(NodeId nodeId, List<NodeId> result);
        NodeId GetParent(NodeId nodeId);
        bool HasNode(NodeId nodeId);
    }
}
