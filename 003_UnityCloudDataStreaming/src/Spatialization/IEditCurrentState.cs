/*
 * Declares reading and writing of a node's current state by node id.
 */
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IEditCurrentState
    {
        CurrentState GetCurrentState(NodeId nodeId);
        void SetCurrentState(NodeId nodeId, CurrentState currentState);
    }
}
