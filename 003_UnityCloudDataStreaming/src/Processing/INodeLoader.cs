/*
 * Declares a disposable node loader that keeps a URI loader per model stream id. It loads a single
 * node transition into a LoadResult and unloads a batch of transitions, and both operations can be
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface INodeLoader : IDisposable
    {
        void AddUriLoader(ModelStreamId id, IUriLoader loader);
        void RemoveUriLoader(ModelStreamId id);

        Task<LoadResult> LoadNodeAsync(NodeTransition node, CancellationToken token);
        Task UnloadNodesAsync(IReadOnlyCollection<NodeTransition> nodes, CancellationToken token);
    }
}
