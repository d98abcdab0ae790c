/*
 * Declares the update of target states from a set of stage observers, and the marking of a node
 * for removal.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    interface ITargetStateController
    {
        void UpdateTargetState(IEnumerable<IStageObserver> observers);
        void MarkNodeForRemoval(NodeId nodeId);
    }
}
