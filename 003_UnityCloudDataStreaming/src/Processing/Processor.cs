/*
 * Drives streaming by pulling expansion batches from a provider and loading each batch's nodes
 * through the node loader. It then shows new geometries and hides replaced ones in one visibility
 * change. ExecuteAsync runs batches concurrently up to a running cost of 64 displayed nodes, waits
 * on any finished batch when at capacity, and refreshes the provider about every 100 ms. Each run
 * ends by completing the idle task that WaitIdleStateAsync hands out and replacing it with a fresh
 * one. Geometries shown per node are tracked here so a later batch can hide them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Processing
{
    internal sealed class Processor : IProcessor
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<Processor>();

        /// <summary>
        /// Maximum result count required to be requested to be considered "full"
        /// </summary>
        private const int k_MaxRunningCost = 64;

        /// <summary>
        /// Also bounds each wait in ExecuteAsync, so the provider refresh stays roughly on schedule
        /// while batches run.
        /// </summary>
        static readonly TimeSpan k_UpdateInterval = TimeSpan.FromMilliseconds(100);
        readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();
        readonly IExpansionProvider m_Provider;
        readonly INodeLoader m_Loader;
        readonly IVisibilityExecutor m_Visibility;
        bool m_Disposed;
        /// <summary>
        /// Batches started but not yet removed. The sum of their RequestCost is held in
        /// m_RunningCost.
        /// </summary>
        readonly List<RunningExpansion> m_RunningBatches = new List<RunningExpansion>();
        int m_RunningCost;

        /// <summary>
        /// Geometries made visible per node. Entries are filled when a batch completes and drained
        /// when a later batch hides the node.
        /// </summary>
        readonly Dictionary<NodeData, IReadOnlyCollection<GeometryInfo>> m_LoadedRenderObjectData
            = new Dictionary<NodeData, IReadOnlyCollection<GeometryInfo>>();

        /// <summary>
        /// Created lazily. At the end of each ExecuteAsync run it is resolved with whether that run
        /// did any work, then replaced, so later waiters wait for the next run.
        /// </summary>
        TaskCompletionSource<bool> m_WaitIdleTask;

        public Processor(
            IExpansionProvider provider,
            INodeLoader loader,
            IVisibilityExecutor visibility)
        {
            m_Provider = provider;
            m_Loader = loader;
            m_Visibility = visibility;
        }

        /// <summary>
        /// <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(m_Disposed);
        }

        void Dispose(bool disposed)
        {
            if (disposed)
            {
                return;
            }

            m_Disposed = true;
            m_Loader.Dispose();
        }

        /// <summary>
        /// <see cref="IProcessor"/>
        /// </summary>
        public async Task ExecuteAsync(CancellationToken token)
        {
            var didWork = false;
            m_WaitIdleTask ??= new TaskCompletionSource<bool>();
            // The deferred action runs even when the loop throws, so waiters are released on every
            // exit path.
            using (Defer(() =>
            {
                m_WaitIdleTask.TrySetResult(didWork);
                m_WaitIdleTask = new TaskCompletionSource<bool>();
            }))
            {
                // A cancelled run enqueues nothing more: a failed expansion is offered again, and
                // with the token cancelled its loads fail at once, so the loop would never yield.
                while (!token.IsCancellationRequested)
                {
                    // The provider is refreshed at most once per interval here.
                    // TryEnqueueOneExpansion may also refresh it when it has no batch.
                    if (m_Stopwatch.Elapsed > k_UpdateInterval)
                    {
                        m_Provider.Update();
                        m_Stopwatch.Restart();
                    }

                    // Keeps enqueuing without waiting while batches are available and the cost
                    // stays below the cap. The cap is checked before adding, so a batch can
                    // overshoot it: 40 running plus a 30-node batch gives 70, and the next pass
                    // waits.
                    if (TryEnqueueOneExpansion(token) && !IsQueueFull())
                    {
                        didWork = true;
                        continue;
                    }

                    // More work to be done, but we're at capacity, so wait for something to finish
                    if (m_RunningBatches.Count > 0)
                    {
                        // Waits only until the next provider refresh is due, so 30 ms elapsed
                        // leaves 70 ms. A non-positive value makes WhenAnyRemoveAsync just poll
                        // for a finished batch.
                        var timeout = k_UpdateInterval - m_Stopwatch.Elapsed;
                        await WhenAnyRemoveAsync(m_RunningBatches, timeout);
                        didWork = true;
                        continue;
                    }

                    // Reached when no new batch could be started and nothing is running, so the
                    // run ends idle.
                    break;
                }
            }
        }

        public Task<bool> WaitIdleStateAsync(CancellationToken token)
        {
            // The token is not used. The task completes when the current or next ExecuteAsync run
            // finishes.
            return (m_WaitIdleTask ??= new TaskCompletionSource<bool>()).Task;
        }

        bool IsQueueFull()
        {
            return m_RunningCost >= k_MaxRunningCost;
        }

        /// <summary>
        /// Starts at most one batch. An empty batch triggers one provider refresh and a second try
        /// before giving up. The load task starts immediately and is tracked with a cost equal to
        /// its display-node count.
        /// </summary>
        bool TryEnqueueOneExpansion(CancellationToken token)
        {
            if (IsQueueFull())
            {
                return false;
            }

            var batch = m_Provider.GetNextExpansion();
            if (batch.IsEmpty())
            {
                m_Provider.Update();
                batch = m_Provider.GetNextExpansion();

                if (batch.IsEmpty())
                {
                    return false;
                }
            }

            var task = LoadAndToggleAsync(batch, token);
            var expansion = new RunningExpansion(task, batch.NodesToDisplay.Count);
            m_RunningCost += expansion.RequestCost;
            m_RunningBatches.Add(expansion);
            return true;
        }

        /// <summary>
        /// Loads the batch's display nodes concurrently and feeds each finished result back through
        /// SetNodeInfo. The outer loop re-checks HasNextNode after each completion, so the batch
        /// may hand out more nodes as payload info arrives.
        /// </summary>
        async Task LoadAndToggleAsync(IExpansionTarget batch, CancellationToken token)
        {
            var results = new List<LoadResult>();
            var jobs = new List<Task<LoadResult>>();
            while (batch.HasNextNode() || jobs.Count > 0)
            {
                while (batch.HasNextNode())
                {
                    var node = batch.GetNextNodeToDisplay();
                    jobs.Add(m_Loader.LoadNodeAsync(node, token));
                }

                if (jobs.Count > 0)
                {
                    var result = await Task.WhenAny(jobs);
                    jobs.Remove(result);
                    // result.Result is read after WhenAny, so a load that threw rethrows here and
                    // faults this batch task, which WhenAnyRemoveAsync then logs.
                    batch.SetNodeInfo(GetNodeInfo(result.Result));
                    results.Add(result.Result);
                }
            }

            var loadAggr = new LoadAggregate(results.Any(x => x.Error != LoadCodes.None), results.ToArray());

            // Could have failed due to invalidation, dependency failures, or error codes
            var error = await GetExpansionCodeAsync(batch, loadAggr, token);
            if (error != ExpansionCode.Complete)
            {
                // Only nodes that loaded without error are unloaded. Each display node is paired
                // with its own result, since results arrive in completion order.
                var unload = batch.NodesToDisplay.Where(x => loadAggr.Results.Any(r => r.Node == x.Node && r.Error == LoadCodes.None)).ToList();
                await m_Loader.UnloadNodesAsync(unload, token);
                // The batch is completed with the failure code, and nothing becomes visible.
                batch.Complete(error);
                return;
            }

            var wantGeometries = new List<GeometryInfo>();
            foreach (var result in loadAggr.Results)
            {
                // Dictionary.Add, so a node already registered as visible makes this throw.
                m_LoadedRenderObjectData.Add(result.Node, result.Geometries);
                wantGeometries.AddRange(result.Geometries);
            }

            var unloadGeometries = new List<GeometryInfo>();
            foreach (var node in batch.NodesToHide)
            {
                // Each hidden node must have been registered by an earlier completed batch.
                // Otherwise geometries is null and AddRange throws.
                m_LoadedRenderObjectData.Remove(node.Node, out var geometries);
                unloadGeometries.AddRange(geometries);
            }

            // Shows and hides go out as one list, shows first, so new geometries appear and
            // replaced ones disappear in a single visibility call.
            var changes = wantGeometries.Select(x => new RenderObjectTransition(x.RenderObject, true))
                .Concat(unloadGeometries.Select(x => new RenderObjectTransition(x.RenderObject, false))).ToList();
            await m_Visibility.ChangeVisibilityAsync(changes, token);
            // Nodes are unloaded only after they are hidden. NodeLoader keeps expanding nodes
            // cached instead of destroying them.
            await m_Loader.UnloadNodesAsync(batch.NodesToHide, token);

            batch.Complete(ExpansionCode.Complete);
        }

        static NodePayloadInfo GetNodeInfo(LoadResult result)
        {
            // Sums per-geometry costs with ResourceRequest's + operator, starting from the default
            // value, so a node with no geometries reports the default.
            var request = result.Geometries.Aggregate(default(ResourceRequest), (r, x) => r + x.Cost);
            return new NodePayloadInfo(result.Node, request, result.Geometries, result.Hierarchies);
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first hit. Invalidation gives Incomplete, and
        /// any load error gives Capacity or Other. Only after both pass is the asynchronous
        /// dependency check awaited.
        /// </summary>
        static async Task<ExpansionCode> GetExpansionCodeAsync(IExpansionTarget batch, LoadAggregate loadAggr, CancellationToken token)
        {
            // From invalidation
            if (batch.IsInvalid())
            {
                return ExpansionCode.Incomplete;
            }

            // From any errors
            if (loadAggr.HasFailures)
            {
                return GetErrorCode(ref loadAggr);
            }

            // Finally, from dependencies
            if (await batch.HasDependencyFailuresAsync(token))
            {
                return ExpansionCode.Dependency;
            }

            return ExpansionCode.Complete;
        }

        static ExpansionCode GetErrorCode(ref LoadAggregate loadAggr)
        {
            // Capacity wins if at least one result's code equals CapacityError. Any other mix of
            // failures maps to Other.
            if (!loadAggr.Results.Any(x => x.Error == LoadCodes.CapacityError))
            {
                return ExpansionCode.Other;
            }

            return ExpansionCode.Capacity;
        }

        /// <summary>
        /// Waits for the first finished batch or the timeout and logs a fault without rethrowing.
        /// It then removes the batch and returns its cost to m_RunningCost.
        /// </summary>
        async Task WhenAnyRemoveAsync(List<RunningExpansion> tasks, TimeSpan timeout)
        {
            Task completedTask;
            Task timeoutTask = null;
            if ((int)timeout.TotalMilliseconds <= 0)
            {
                // Search if we have a task we can remove
                completedTask = tasks.FirstOrDefault(x => x.Task.IsCompleted).Task;
            }
            else
            {
                timeoutTask = StreamingTask.Delay((int)timeout.TotalMilliseconds);
                completedTask = await Task.WhenAny(tasks.Select(x => x.Task).Append(timeoutTask));
            }

            // Check timeout
            if (completedTask == timeoutTask)
            {
                return;
            }

            // Display exception
            if (completedTask.IsFaulted)
            {
                LogException(completedTask.Exception);
            }

            // Remove
            var index = tasks.FindIndex(x => x.Task == completedTask);
            // Indexes m_RunningBatches with a position found in tasks, which works because the
            // only caller passes that same list.
            m_RunningCost -= m_RunningBatches[index].RequestCost;
            tasks.RemoveAt(index);
        }

        static void LogException(Exception ex)
        {
            if (ex is AggregateException aggExc)
            {
                foreach (var exc in aggExc.InnerExceptions)
                {
                    LogException(exc);
                }

                return;
            }

            // Logs the inner exception when there is one, otherwise the exception itself.
            // Aggregate exceptions are flattened recursively first.
            k_Logger.LogError(ex?.InnerException ?? ex);
        }

        /// <summary>
        /// Pairs a batch task with the cost added when it started, so the same amount is subtracted
        /// on removal.
        /// </summary>
        readonly struct RunningExpansion
        {
            public RunningExpansion(Task task, int requestCost)
            {
                Task = task;
                RequestCost = requestCost;
            }

            public Task Task { get; }

            public int RequestCost { get; }
        }

        /// <summary>
        /// Runs an action on Dispose, for use in a using block. An exception from the action is
        /// logged, and a failure while logging is swallowed, so Dispose does not throw.
        /// </summary>
        readonly struct DeferExecutor : IDisposable
        {
            readonly Action m_Action;
            public DeferExecutor(Action action)
            {
                m_Action = action;
            }

            public void Dispose()
            {
                try
                {
                    m_Action.Invoke();
                }
                catch (Exception ex)
                {
                    try
                    {
                        k_Logger.LogError(ex);
                    }
                    catch (Exception)
                    {
                        // noop
                    }
                }
            }
        }

        static DeferExecutor Defer(Action action)
        {
            return new DeferExecutor(action);
        }
    }
}
