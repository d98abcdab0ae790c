/*
 * Combines node data reading and hierarchy exploration with adding, removing and updating nodes.
 * AddNode returns a node id.
 */
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IEditHierarchyNodes: INodeDataReader, IExploreHierarchyNodes
    {
        NodeId AddNode(NodeId parent, NodeData data);
        void RemoveNode(NodeId nodeId);
        void UpdateNode(NodeId nodeId, NodeData data);
    }
}
