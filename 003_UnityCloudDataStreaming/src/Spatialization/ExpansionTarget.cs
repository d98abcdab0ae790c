/*
 * Represents one expansion step: a list of node transitions to display, read in order through a
 * cursor, plus nodes to hide or unload, a resource cost and other targets it depends on. A
 * TaskCompletionSource carries the step's ExpansionCode, so calling Complete on one target
 * releases any HasDependencyFailuresAsync call on a dependent target that is awaiting it. Empty
 * and Refresh are separate sentinel instances told apart by reference.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    class ExpansionTarget : IExpansionTarget
    {
        readonly ExpansionProviderV2 m_Provider;
        readonly TaskCompletionSource<ExpansionCode> m_Tcs = new TaskCompletionSource<ExpansionCode>();
        readonly List<ExpansionTarget> m_Dependencies = new List<ExpansionTarget>();
        int m_Cursor;
        bool m_Invalid;
        readonly List<NodeTransition> m_NodesToDisplay;

        /// <summary>
        /// Both sentinels come from the private constructor with a placeholder node and empty
        /// lists. IsEmpty matches only Empty itself by reference, not a target that merely has no
        /// nodes.
        /// </summary>
        public readonly static ExpansionTarget Empty = new ExpansionTarget();
        public readonly static ExpansionTarget Refresh = new ExpansionTarget();

        public Action StartCallback;
        public Action<ExpansionCode> CompleteCallback;

        public NodeData Node { get; }
        public IReadOnlyCollection<NodeData> UnloadingNodes { get; }
        public ResourceRequest Cost { get; set; }
        public bool IsExpanding { get; }
        public IReadOnlyList<NodeTransition> NodesToDisplay => m_NodesToDisplay;
        public IReadOnlyCollection<NodeTransition> NodesToHide { get; }
        public IReadOnlyCollection<ExpansionTarget> Dependencies => m_Dependencies;
        public bool IsReverse { get; set; }

        public ExpansionTarget(ExpansionProviderV2 provider, NodeData node, ResourceRequest initialCost, bool isExpanding,
            IReadOnlyCollection<NodeData> unloadingNodes, List<NodeTransition> nodesToDisplay,
            IReadOnlyCollection<NodeTransition> nodesToHide, List<ExpansionTarget> dependencies)
        {
            m_Provider = provider;
            Node = node;
            Cost = initialCost;
            IsExpanding = isExpanding;
            UnloadingNodes = unloadingNodes;
            m_NodesToDisplay = nodesToDisplay;
            NodesToHide = nodesToHide;
            // Replaces the list from the field initializer, so the caller's list is shared and
            // AddDependency adds to it.
            m_Dependencies = dependencies;
        }

        public ExpansionTarget(List<NodeTransition> nodesToDisplay, IReadOnlyCollection<NodeTransition> nodesToHide)
        {
            m_NodesToDisplay = nodesToDisplay;
            NodesToHide = nodesToHide;
        }

        private ExpansionTarget()
        {
            Node = NodeData.Placeholder;
            m_NodesToDisplay = new List<NodeTransition>();
            NodesToHide = Array.Empty<NodeTransition>();
        }

        public bool HasNextNode()
        {
            return m_Cursor < m_NodesToDisplay.Count;
        }

        /// <summary>
        /// Returns the entry at the cursor and then advances it, so call HasNextNode first because
        /// reading past the end throws. The cursor never resets, so nodes appended later by
        /// AddNodeToDisplay are still returned.
        /// </summary>
        public NodeTransition GetNextNodeToDisplay()
        {
            return m_NodesToDisplay[m_Cursor++];
        }

        public void SetNodeInfo(NodePayloadInfo nodeInfo)
        {
            m_Provider.SetNodeInfo(this, nodeInfo);
        }

        public void AddDependency(ExpansionTarget dependency)
        {
            m_Dependencies.Add(dependency);
        }

        public bool IsEmpty()
        {
            return this == Empty;
        }

        public void SetInvalid()
        {
            m_Invalid = true;
        }

        public bool IsInvalid()
        {
            return m_Invalid;
        }

        public async Task<bool> HasDependencyFailuresAsync(CancellationToken token)
        {
            // A cancelled token counts as a failure. Otherwise dependencies are awaited one at a
            // time in list order, and the first result that is not Complete returns true. A
            // dependency that is never completed keeps this task waiting.
            if (token.IsCancellationRequested)
            {
                return true;
            }

            foreach (ExpansionTarget dependency in m_Dependencies)
            {
                if (await dependency.WaitResultAsync() != ExpansionCode.Complete)
                {
                    return true;
                }
            }

            return false;
        }

        public void Complete(ExpansionCode code)
        {
            // The callback runs on every call and before the result is published, while
            // TrySetResult keeps only the first code.
            CompleteCallback?.Invoke(code);
            m_Tcs.TrySetResult(code);
        }

        public void AddNodeToDisplay(NodeData node)
        {
            // Needs at least one existing entry, because the new transition copies the IsExpanding
            // flag of the first one.
            m_NodesToDisplay.Add(new NodeTransition(m_NodesToDisplay[0].IsExpanding, node));
        }

        Task<ExpansionCode> WaitResultAsync()
        {
            return m_Tcs.Task;
        }
    }
}
