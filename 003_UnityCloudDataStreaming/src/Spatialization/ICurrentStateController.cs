/*
 * Declares how the current state of nodes is changed. It loads and unloads single nodes and
 * updates visibility from read-only collections of visible and hidden nodes. It also removes a
 * model from its top-level node and checks for free capacity.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface ICurrentStateController
    {
        bool HasAvailableCapacity();
        void Load(NodeId nodeId);
        void Unload(NodeId nodeId);
        void UpdateVisibility(IReadOnlyCollection<NodeId> visible, IReadOnlyCollection<NodeId> hidden);
        void RemoveModel(ModelStreamId modelId, NodeId topLevelNode);
    }
}
