/*
 * Extends the loader actions with the manager's view of the node tree: reading children, data and
 * the root, and loading and unloading nodes. It registers one loader per model stream, removes a
 * model starting at its top-level node, schedules tasks, and applies visibility to sets of visible
 * and hidden nodes. HasAvailableCapacity and MaximumSimultaneousContentRequests expose the limit
 * on content requests.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface INodeContentManager : ILoaderActions
    {
        void GetChildren(NodeId parent, List<NodeId> children);
        NodeData GetData(NodeId nodeId);
        NodeId GetRootNode();
        bool HasAvailableCapacity();
        void Load(NodeId nodeId, NodeData data);
        int MaximumSimultaneousContentRequests { get; }
        void RegisterLoader(ModelStreamId modelId, IModelLoader contentLoader);
        void RemoveModel(ModelStreamId modelId, NodeId topLevelNode);
        void ScheduleTask(Action task);
        void Unload(NodeId nodeId);
        void UpdateVisibility(IEnumerable<NodeId> visible, IEnumerable<NodeId> hidden);
    }
}
