using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// Reads the values the evaluation needs from a node, on top of walking the hierarchy. Bounds
    /// are the node's bounds in its model's space, before the model and stage transforms.
    /// </summary>
    interface INodeDataReader : IExploreHierarchyNodes
    {
        float GetGeometricError(NodeId nodeId);
        RefinementMode GetRefinementMode(NodeId nodeId);
        DoubleBounds GetBounds(NodeId nodeId);
    }
}
