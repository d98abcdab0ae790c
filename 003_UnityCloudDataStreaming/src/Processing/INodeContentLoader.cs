/*
 * Declares per-node content loading. Loading returns the render object ids made for the node,
 * unloading needs only the id, and bounds are computed asynchronously from the id and data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Processing
{
    internal interface INodeContentLoader : IDisposable
    {
        Task<IReadOnlyCollection<RenderObjectId>> LoadNodeAsync(NodeId nodeId, NodeData data);
        void Unload(NodeId nodeId);
        Task<DoubleBounds> GetBounds(NodeId nodeId, NodeData data);
    }
}
