/*
 * Declares a lookup of a node's data by its id.
 */
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface INodeDataGetter
    {
        NodeData GetNodeData(NodeId nodeId);
    }
}
