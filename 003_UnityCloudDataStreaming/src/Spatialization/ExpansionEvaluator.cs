/*
 * Turns the target states of a node hierarchy into ExpansionTarget transitions by walking the
 * hierarchy breadth-first from the root with a queue. Each node with children is checked at the
 * current time. An expanded node yields at most one target that enables its children (and, for
 * Replace refinement, disables the node), and its children are queued next. A collapsed node
 * instead starts a second breadth-first walk over its loaded subtree, and that walk's targets come
 * out deepest first. The queues and the child list are fields reused across calls, so a new call
 * resets state that an unfinished enumeration still reads.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    class ExpansionEvaluator
    {
        /// <summary>
        /// One pending node of a walk: the node, the geometric error of the node that queued it,
        /// and the target that queued it. ParentTarget is null for the root and below an expanded
        /// node that needed no transition.
        /// </summary>
        readonly struct QueueItem
        {
            public readonly ExpansionTarget ParentTarget;

            public readonly NodeId NodeId;

            public readonly float ParentGeometricError;

            public QueueItem(NodeId nodeId, float parentGeometricError, ExpansionTarget parentTarget)
            {
                ParentTarget = parentTarget;
                NodeId = nodeId;
                ParentGeometricError = parentGeometricError;
            }
        }

        readonly IEditCurrentState m_CurrentState;
        readonly IEditTargetState m_TargetState;

        readonly INodeDataReader m_NodeDataReader;
        readonly INodeDataGetter m_NodeDataGetter;

        /// <summary>
        /// Pending nodes of the expansion walk; the queue is drained lazily as the returned
        /// sequence is enumerated.
        /// </summary>
        readonly Queue<QueueItem> m_ExpandQueue = new Queue<QueueItem>();
        /// <summary>
        /// Scratch list shared by Expand, EnqueueChildren and CollapseRecursively; each fills it,
        /// reads it and clears it before any yield, so their uses never overlap.
        /// </summary>
        readonly List<NodeId> m_Children = new List<NodeId>();
        /// <summary>
        /// Pending nodes of one collapse walk; it is empty again by the time that walk's sequence
        /// ends.
        /// </summary>
        readonly Queue<QueueItem> m_CollapseQueue = new Queue<QueueItem>();

        public ExpansionEvaluator(
            IEditCurrentState currentState,
            IEditTargetState targetState,
            INodeDataReader nodeDataReader,
            INodeDataGetter nodeDataGetter)
        {
            m_CurrentState = currentState;
            m_TargetState = targetState;
            m_NodeDataReader = nodeDataReader;
            m_NodeDataGetter = nodeDataGetter;
        }

        /// <summary>
        /// The queue is reset to the root (parent error 0, no parent target) at once, and the Unity
        /// time is read once here and used for every node, but the walk itself only runs as the
        /// result is enumerated.
        /// </summary>
        public IEnumerable<ExpansionTarget> GetNodesToUpdate()
        {
            m_ExpandQueue.Clear();
            m_ExpandQueue.Enqueue(new QueueItem(m_NodeDataReader.RootNode, 0f, null));
            return GetNodesToUpdate(UnityEngine.Time.timeAsDouble);
        }

        IEnumerable<ExpansionTarget> GetNodesToUpdate(double time)
        {
            while (m_ExpandQueue.Count > 0)
            {
                var item = m_ExpandQueue.Dequeue();
                // Expanding a node enqueues its children, so the loop keeps going until no
                // expanded node with unvisited children is left.
                foreach (var u in GetNodesToUpdate(item.NodeId, item.ParentGeometricError, time, item.ParentTarget))
                {
                    yield return u;
                }
            }
        }

        IEnumerable<ExpansionTarget> GetNodesToUpdate(
            NodeId nodeId, float parentGeometricError, double time, ExpansionTarget parentTarget)
        {
            // Leaves produce no target and are not walked further.
            if (!m_NodeDataReader.NodeHasChildren(nodeId))
                yield break;

            var nodeTargetState = m_TargetState.GetTargetState(nodeId, time);
            var geometricError = m_NodeDataReader.GetGeometricError(nodeId);
            if (nodeTargetState.IsCollapsed)
            {
                // Reverse buffers the whole collapse walk before yielding, so deeper targets come
                // first: for a collapsed R with loaded child A and loaded grandchild B, the walk
                // makes R, A, B and this yields B, A, R. Children of a collapsed node are never
                // put on the expansion queue.
                foreach (var c in CollapseRecursively(nodeId, parentGeometricError, parentTarget).Reverse())
                    yield return c;
            }
            else if (nodeTargetState.IsExpanded)
            {
                // Expand has already queued the children, even when it returns null.
                var update = Expand(nodeId, geometricError, parentGeometricError, parentTarget);
                if (update != null)
                    yield return update;
            }
        }

        /// <summary>
        /// Builds the transition that shows a node's children, or returns null when the children
        /// are all loaded and either all visible or there is no visible Replace parent to hide. Its
        /// start callback sets every child to CurrentState(true, true) and, for Replace, sets the
        /// node to CurrentState(true, false).
        /// </summary>
        ExpansionTarget Expand(NodeId nodeId, float geometricError, float parentGeometricError, ExpansionTarget parentTarget)
        {
            var childEnabled = new List<NodeTransition>();
            var parentDisabled = new List<NodeTransition>();

            // Create target
            var target = new ExpansionTarget(
                null, m_NodeDataGetter.GetNodeData(nodeId), new ResourceRequest(), true, System.Array.Empty<NodeData>(), childEnabled, parentDisabled, new List<ExpansionTarget>());

            // Replace actually still requests the parent
            if (m_NodeDataReader.GetRefinementMode(nodeId) == RefinementMode.Replace)
            {
                var nodeData = m_NodeDataGetter.GetNodeData(nodeId);
                parentDisabled.Add(new NodeTransition(true, nodeData));
                // Callbacks are attached to the target object, so if the target is later set to
                // null they are dropped with it.
                target.StartCallback += () =>
                {
                    m_CurrentState.SetCurrentState(nodeId, new CurrentState(true, false));
                };
            }

            m_NodeDataReader.GetChildren(nodeId, m_Children);
            var isLoaded = true;
            var isVisible = true;
            foreach (var child in m_Children)
            {
                var childNodeData = m_NodeDataGetter.GetNodeData(child);
                childEnabled.Add(new NodeTransition(true, childNodeData));
                target.StartCallback += () =>
                {
                    m_CurrentState.SetCurrentState(child, new CurrentState(true, true));
                };
                // isLoaded stays true only if every child reports IsLoaded; isVisible stays true
                // only if every child reports IsVisible.
                if (isLoaded)
                {
                    if (!m_CurrentState.GetCurrentState(child).IsLoaded)
                    {
                        isLoaded = false;
                    }
                }
                if (isVisible)
                {
                    if (!m_CurrentState.GetCurrentState(child).IsVisible)
                    {
                        isVisible = false;
                    }
                }
            }
            m_Children.Clear();
            // Example: all children are loaded but one is hidden, and the node is visible with
            // Replace. Then isVisible is false and the second term is false, so the target is
            // kept. With any other refinement mode, the same children give null.
            if (isLoaded && (isVisible || !(m_CurrentState.GetCurrentState(nodeId).IsVisible && m_NodeDataReader.GetRefinementMode(nodeId) == RefinementMode.Replace)))
            {
                // If all children are loaded, and either they are all visible or there is no visible parent to replace, then don't do the transition.
                target = null;
            }
            else if (parentTarget != null)
            {
                // The new target depends on the expansion target of the node above it, which links
                // targets down the expanded chain.
                target.AddDependency(parentTarget);
            }

            // The target becomes the parent target of each queued child; it may be null here.
            EnqueueChildren(nodeId, geometricError, target);

            return target;
        }

        void EnqueueChildren(NodeId nodeId, float geometricError, ExpansionTarget parentTarget)
        {
            m_NodeDataReader.GetChildren(nodeId, m_Children);
            foreach (var child in m_Children)
            {
                m_ExpandQueue.Enqueue(new QueueItem(child, geometricError, parentTarget));
            }
            m_Children.Clear();
        }

        /// <summary>
        /// Walks the subtree under a collapsed node breadth-first and yields one target per loaded
        /// node. An unloaded node is skipped together with everything below it, because its
        /// children are never queued.
        /// </summary>
        IEnumerable<ExpansionTarget> CollapseRecursively(NodeId nodeId, float parentGeometricError, ExpansionTarget parentTarget)
        {
            // This method cannot be recursively reentrant!

            m_CollapseQueue.Enqueue(new QueueItem(nodeId, parentGeometricError, parentTarget));

            while (m_CollapseQueue.Count > 0)
            {
                var item = m_CollapseQueue.Dequeue();
                
                if (!m_CurrentState.GetCurrentState(item.NodeId).IsLoaded)
                {
                    continue;
                }

                m_NodeDataReader.GetChildren(item.NodeId, m_Children);

                var childDisabled = new List<NodeTransition>();
                var parentEnabled = new List<NodeTransition>();
                // The current geometric error for this node.
                var geometricError = m_NodeDataReader.GetGeometricError(item.NodeId);

                // Get Node Data
                var currentNodeData = m_NodeDataGetter.GetNodeData(item.NodeId);

                // Create new target
                var target = new ExpansionTarget(parentEnabled, childDisabled);
                // Dependency runs the opposite way to Expand: the collapsing parent's target
                // depends on each child's target.
                parentTarget?.AddDependency(target);

                var allChildrenAreInvisible = true;

                foreach (var child in m_Children)
                {
                    var childNodeData = m_NodeDataGetter.GetNodeData(child);
                    if (m_CurrentState.GetCurrentState(child).IsVisible)
                    {
                        allChildrenAreInvisible = false;
                        childDisabled.Add(new NodeTransition(false, childNodeData));
                        // Just in case we don't get a callback later on, visibility must be set right away.
                        target.StartCallback += () =>
                        {
                            m_CurrentState.SetCurrentState(child, new CurrentState(true, false));
                        };
                    }

                    // Every child is queued, visible or not; only the loaded ones produce targets
                    // when dequeued.
                    m_CollapseQueue.Enqueue(new QueueItem(child, geometricError, target));
                }

                // The node is enabled only when at least one child was visible and the node itself
                // reports visible. Otherwise parentEnabled stays empty, and the target is still
                // yielded.
                if (!allChildrenAreInvisible && m_CurrentState.GetCurrentState(item.NodeId).IsVisible)
                {
                    parentEnabled.Add(new NodeTransition(true, currentNodeData));
                    target.StartCallback += () =>
                    {
                        m_CurrentState.SetCurrentState(item.NodeId, new CurrentState(true, true));
                    };
                }

                m_Children.Clear();
                // A target is yielded even when both of its transition lists are empty.
                yield return target;
            }
        }
    }
}
