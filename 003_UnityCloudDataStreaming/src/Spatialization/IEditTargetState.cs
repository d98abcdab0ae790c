/*
 * Declares per-node target state access, where the state is read at a given time. It also covers a
 * per-node error specification that can be read and written, and a time until collapse that can
 * only be set.
 */
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface IEditTargetState
    {
        TargetState GetTargetState(NodeId nodeId, double time);
        void SetTargetState(NodeId nodeId, TargetState targetState);
        float GetErrorSpecification(NodeId nodeId);
        void SetErrorSpecification(NodeId nodeId, float errorSpecification);
        void SetTimeUntilCollapse(NodeId nodeId, double timeUntilCollapse);
    }
}
