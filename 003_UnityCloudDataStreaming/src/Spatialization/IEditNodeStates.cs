using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IEditNodeStates: IEditTargetState, IEditCurrentState
    {
        /// <summary>
        /// WasLoaded is a per-node flag kept apart from current and target states.
        /// </summary>
        bool WasLoaded(NodeId nodeId);
        void SetWasLoaded(NodeId nodeId, bool value);

        NodeId AddNode(NodeId parentId, NodeData data);
    }
}
