/*
 * Streams hierarchical tilesets by turning expand and collapse decisions into ExpansionTarget
 * jobs, handed out one at a time under a resource budget. Root and nested tileset hierarchies are
 * flattened into a BoundingVolumeHierarchy through CreateNode, while EditNodeStates records each
 * node's loading cost, its load state and whether it hosts extra tilesets. When the provider is
 * marked dirty, GetNextExpansion reruns Evaluate, which refreshes target state from the observers
 * and rebuilds m_Expansions. CreateExpansionTarget then walks that list forward, and when the
 * limiter refuses a load it collapses completed work from the back of the list instead. Each
 * issued target stays in m_ExecutingTargets until its completion callback either commits the node
 * state changes or undoes the resource accounting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    internal sealed class ExpansionProviderV2 : IExpansionProvider
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<ExpansionProviderV2>();

        /// <summary>
        /// Holds the targets handed out by GetNextExpansion whose completion callback has not run
        /// yet. It is read for dependencies, for duplicate jobs and for conflict checks.
        /// </summary>
        private readonly List<ExpansionTarget> m_ExecutingTargets = new List<ExpansionTarget>();
        /// <summary>
        /// Reusable buffer filled by GetChildren. Its contents are replaced on each call, so
        /// callers must finish reading it before they ask for another node's children.
        /// </summary>
        private readonly List<NodeId> m_ChildIds = new List<NodeId>();
        /// <summary>
        /// Holds one pending task per model root. The task is completed and removed the first time
        /// node 0's expansion attaches a tileset under a node of that model. Dictionary.Add throws
        /// if the same model stream id is registered twice.
        /// </summary>
        private readonly Dictionary<ModelStreamId, TaskCompletionSource<bool>> m_LoadTasks = new Dictionary<ModelStreamId, TaskCompletionSource<bool>>();

        private readonly IResourceLimiter m_Limiter;
        private readonly IReadOnlyCollection<IStageObserver> m_Observers;
        private readonly BoundingVolumeHierarchy m_Bvh;
        private readonly INodeDataGetter m_NodeDataGetter;
        private readonly EditNodeStates m_EditNodeStates;
        private readonly ITargetStateController m_TargetStateController;
        private readonly ExpansionEvaluatorV2 m_ExpansionEvaluator;

        /// <summary>
        /// Set whenever the node set or the view may have changed. GetNextExpansion re-evaluates
        /// only while this flag is set.
        /// </summary>
        private bool m_IsDirty;
        /// <summary>
        /// Forward cursor into m_Expansions. It stays put after a reverse target, so the same entry
        /// is tried again on the next call.
        /// </summary>
        private int m_ExpansionIndex;
        /// <summary>
        /// Cursor for pending collapse entries found ahead of m_ExpansionIndex while the limiter
        /// refuses a load. It only moves forward until the next Evaluate resets it.
        /// </summary>
        private int m_CollapseIndex;
        /// <summary>
        /// Makes the next GetNextExpansion return the Refresh sentinel before anything else,
        /// without clearing m_IsDirty.
        /// </summary>
        private bool m_ForceRefresh;
        /// <summary>
        /// Exclusive upper end of the forward walk. Evaluate sets it to the list length and reverse
        /// collapses pull it down. It is -1 until the first Evaluate, so the forward walk yields
        /// nothing before then.
        /// </summary>
        private int m_ReverseIndex = -1;
        /// <summary>
        /// Result of the last Evaluate. Entries refer to each other by position through ParentIndex
        /// and ChildIndices, so the list must not be reordered.
        /// </summary>
        private List<ExpansionInfo> m_Expansions = new List<ExpansionInfo>();
        /// <summary>
        /// Cleared after the first incoherent geometric error is logged, so the warning appears
        /// only once for each provider instance.
        /// </summary>
        private bool m_FirstGeoValidation = true;

        public ExpansionProviderV2(
            ITransformValuesAccessor stageTransform,
            ModelTransformCollection modelTransforms,
            IResourceLimiter limiter,
            IReadOnlyCollection<IStageObserver> observers)
        {
            m_Limiter = limiter;
            m_Observers = observers;
            // The one hierarchy instance serves as the node data getter here, is wrapped by
            // EditNodeStates and TargetStateController, and is passed twice to the evaluator.
            m_Bvh = new BoundingVolumeHierarchy();
            m_NodeDataGetter = m_Bvh;
            m_EditNodeStates = new EditNodeStates(m_Bvh, m_Limiter.ResourceEstimatePerRequest);
            m_TargetStateController = new TargetStateController(m_Bvh, m_EditNodeStates, stageTransform, modelTransforms);
            m_ExpansionEvaluator = new ExpansionEvaluatorV2(m_EditNodeStates, m_EditNodeStates, m_Bvh, m_Bvh);
        }

        public Task AddRootTileset(ModelStreamId modelId, IHierarchyNode hierarchy, Uri baseUri)
        {
            // Model roots hang directly under node 0, which is also their root id. Node 0's data
            // supplies their starting transform, refinement and detail multiplier. The returned
            // task completes only when AddTilesets first extends a node of this model during node
            // 0's expansion.
            CreateNode(new NodeId(0), new NodeId(0), hierarchy, baseUri, modelId, true);
            var completionSource = new TaskCompletionSource<bool>();
            m_LoadTasks.Add(modelId, completionSource);
            m_IsDirty = true;
            return completionSource.Task;
        }

        public void AddTileset(NodeId parent, IHierarchyNode hierarchy, Uri baseUri)
        {
            // Always throws. Hierarchies enter only through AddRootTileset and SetNodeInfo.
            throw new NotSupportedException("Use the other signature. This one will be removed.");
        }

        public void SetNodeInfo(IExpansionTarget target, NodePayloadInfo nodeInfo)
        {
            // The cast assumes the target was issued by this provider's GetNextExpansion.
            var expansionTarget = (ExpansionTarget)target;
            // When the payload's real cost differs from the stored estimate, the limiter swaps the
            // old amount for the new one and the target's cost moves by the difference. This way a
            // release on failure gives back the amount actually held.
            var previousCost = m_EditNodeStates.GetLoadingCost(nodeInfo.Node.Id);
            m_EditNodeStates.SetLoadingCost(nodeInfo.Node.Id, nodeInfo.Cost);
            if (previousCost != nodeInfo.Cost)
            {
                m_Limiter.Release(previousCost);
                m_Limiter.Acquire(nodeInfo.Cost);
                expansionTarget.Cost += nodeInfo.Cost - previousCost;
            }

            AddTilesets(expansionTarget, nodeInfo.Hierarchies);
        }

        private void AddTilesets(ExpansionTarget target, IReadOnlyCollection<HierarchyInfo> hierarchies)
        {
            if (target.Node.Id.Id != 0 && m_EditNodeStates.WasLoaded(target.Node.Id))
            {
                // This node has already been loaded, and its child will be loaded from the source model tileset,
                // so the extra tileset nodes are already added during the SetWasLoaded call. Node 0 is expanded
                // again for each model root added after it loaded, whose tileset is new.
                return;
            }

            // Each hierarchy's nodes are added breadth-first, and every new node gets
            // hierarchy.Parent as its root id. Only the first node of the first hierarchy attached
            // to a given parent goes on the target's display list.
            foreach (var hierarchy in hierarchies)
            {
                var parent = hierarchy.Parent;
                var tileset = hierarchy.Hierarchy;
                var baseUri = hierarchy.BaseUri;
                var first = !m_EditNodeStates.HasExtraTilesets(parent);
                // The flag is set before any node is created. It marks the parent as a host whose
                // children are loaded and unloaded together with it, not as separate expansions.
                m_EditNodeStates.SetHasExtraTilesets(parent, true);

                if (target.Node.Id.Id == 0 && first)
                {
                    // completes the load task now that the root has been extended to a new tileset
                    var node = m_Bvh.GetNodeData(parent);
                    m_LoadTasks[node.ModelStreamId].SetResult(false);
                    // Removing the entry keeps a later hierarchy under the same model from
                    // completing the task a second time.
                    m_LoadTasks.Remove(node.ModelStreamId);
                }

                var pendingNodes = new Queue<(NodeId Parent, IHierarchyNode Hierarchy)>();
                pendingNodes.Enqueue((parent, tileset));

                while (pendingNodes.Count > 0)
                {
                    var nodeInfo = pendingNodes.Dequeue();
                    var currentParent = nodeInfo.Parent;
                    var node = nodeInfo.Hierarchy;
                    // ModelStreamId.None makes each tileset node inherit the model of its parent.
                    var nodeData = CreateNode(parent, currentParent, node, baseUri, ModelStreamId.None);

                    if (first)
                    {
                        first = false;
                        target.AddNodeToDisplay(nodeData);
                    }

                    foreach (var child in node.GetChildren())
                    {
                        // Children are queued with the new node's id, so the tree shape is kept
                        // while the walk stays breadth-first.
                        pendingNodes.Enqueue((nodeData.Id, child));
                    }
                }
            }

            m_IsDirty = true; // appending new nodes, so a new expansion may be required
        }

        public List<ModelBounds> GetWorldBounds(List<ModelStreamId> streamIds)
        {
            var worldBounds = new List<ModelBounds>();
            // Only direct children of node 0, the model roots, are considered. Each result unions
            // the root's bounds with those of its immediate children only. Roots are created with
            // DoubleBounds.Empty, so the box depends on their children. Requested stream ids
            // without a root produce no entry.
            foreach (var nodeId in m_Bvh.GetChildren(new NodeId(0)))
            {
                var modelId = m_Bvh.GetModelStreamId(nodeId);
                if (!streamIds.Contains(modelId))
                {
                    continue;
                }

                var total = m_Bvh.GetBounds(nodeId);
                foreach (var child in m_Bvh.GetChildren(nodeId))
                {
                    var childBounds = m_Bvh.GetBounds(child);
                    total = DoubleBounds.Union(total, childBounds);
                }

                worldBounds.Add(new ModelBounds(modelId, total));
            }

            return worldBounds;
        }

        public void Update()
        {
            // Only raises the flag. The work happens on the next GetNextExpansion, which also
            // resets all cursors.
            m_IsDirty = true;
        }

        public IExpansionTarget GetNextExpansion()
        {
            // A pending refresh is served first and leaves m_IsDirty alone, so evaluation still
            // happens on the following call.
            if (m_ForceRefresh)
            {
                m_ForceRefresh = false;
                return ExpansionTarget.Refresh;
            }

            if (m_IsDirty)
            {
                Evaluate();
                m_IsDirty = false;
            }

            // Null means no valid or affordable work remains in the current evaluation, and
            // callers get the Empty sentinel instead.
            var target = CreateExpansionTarget();
            if (target == null)
            {
                return ExpansionTarget.Empty;
            }

            m_ExecutingTargets.Add(target);
            target.CompleteCallback += code =>
            {
                // On failure the resource accounting is undone and node states stay unchanged. An
                // expanding target acquired its cost in TryAcquire, so that cost is released. A
                // collapsing target released its cost when it was built, so the cost is acquired
                // back.
                if (code != ExpansionCode.Complete)
                {
                    if (target.IsExpanding)
                    {
                        m_Limiter.Release(target.Cost);
                    }
                    else
                    {
                        m_Limiter.Acquire(target.Cost);
                    }

                    m_ExecutingTargets.Remove(target);
                    return;
                }

                // In a collapse, every descendant appears in both UnloadingNodes and NodesToHide.
                // It is first set unloaded and then hidden from that updated state. Displayed
                // nodes instead get a new CurrentState built from (true, true).
                m_EditNodeStates.SetWasLoaded(target.Node.Id, true);

                foreach (var unloadingNode in target.UnloadingNodes)
                {
                    var currentNodeState = m_EditNodeStates.GetCurrentState(unloadingNode.Id);
                    var newNodeState = currentNodeState.SetUnloaded();
                    m_EditNodeStates.SetCurrentState(unloadingNode.Id, newNodeState);
                }

                foreach (var nodeTransition in target.NodesToDisplay)
                {
                    // ReSharper disable once UseDeconstructionOnParameter
                    var node = nodeTransition.Node;
                    var id = node.Id;
                    var currentNodeState = new CurrentState(true, true);
                    m_EditNodeStates.SetCurrentState(id, currentNodeState);
                }

                foreach (var nodeTransition in target.NodesToHide)
                {
                    // ReSharper disable once UseDeconstructionOnParameter
                    var node = nodeTransition.Node;
                    var id = node.Id;
                    var currentNodeState = m_EditNodeStates.GetCurrentState(id);
                    var newNodeState = currentNodeState.SetHidden();
                    m_EditNodeStates.SetCurrentState(id, newNodeState);
                }

                // The target stays listed as executing until it completes; later targets use this
                // list to build dependencies and to skip conflicting expansions.
                m_ExecutingTargets.Remove(target);
            };

            return target;
        }

        public void ForceRefresh()
        {
            m_ForceRefresh = true;
        }

        private NodeData CreateNode(NodeId rootId, NodeId parentId, IHierarchyNode node, Uri baseUri, ModelStreamId modelId, bool isRoot=false)
        {
            var parentData = m_NodeDataGetter.GetNodeData(parentId);
            // The world transform is the parent's stored transform converted by ToUnityFromSource,
            // then multiplied by the node's local transform. Bounds are computed from that result.
            // The stored Transform is converted back with ToSourceFromUnity, so each child can
            // repeat the same step.
            var transform = node.ToUnityFromSource(parentData.Transform);
            var refinement = parentData.RefinementMode;

            var localTransform = node.GetTransform();
            transform = math.mul(transform, localTransform);
            // The parent's refinement is passed as the fallback to GetRefinement.
            refinement = node.GetRefinement(refinement);

            // Model roots get DoubleBounds.Empty here and AlwaysExpand below, instead of a
            // bounding volume from the hierarchy.
            var bounds = isRoot ? DoubleBounds.Empty : node.GetBoundingVolume(transform);
            var collection = new UriCollection(node.GetUris(baseUri));

            var geometricError = node.GetGeometricError();

            // if the parent has a multiplier for the geo error, we apply it here
            geometricError *= parentData.DetailMultiplier;

            var transformFromSource = node.ToSourceFromUnity(transform);
            var nodeData = new NodeData
            {
                AbsoluteBounds = bounds,
                AlwaysExpand = isRoot,
                DetailMultiplier = parentData.DetailMultiplier, // move the multiplier to the child
                GeometricError = geometricError,
                ModelStreamId = modelId == ModelStreamId.None ? parentData.ModelStreamId: modelId,
                RefinementMode = refinement,
                RootId = rootId,
                ParentId = parentId,
                Transform = transformFromSource,
                Uris = collection
            };

            // The id exists only once EditNodeStates has stored the node, so it is written back
            // onto the same object afterwards.
            var id = m_EditNodeStates.AddNode(parentId, nodeData);
            nodeData.Id = id;
            return nodeData;
        }
        private void Evaluate()
        {
            // Target state is refreshed before expansions are computed. All three cursors are
            // reset, so positions from an older list are never reused.
            m_TargetStateController.UpdateTargetState(m_Observers);
            m_Expansions = m_ExpansionEvaluator.GetAllExpansions();
            m_ExpansionIndex = 0;
            m_CollapseIndex = 0;
            m_ReverseIndex = m_Expansions.Count;
        }

        private ExpansionTarget CreateExpansionTarget()
        {
            ExpansionInfo expansion = null;
            TargetData targetData = null;
            // Invalid entries are stepped over for good. A valid entry can yield no target only
            // when the reverse path returns null, which leaves m_ReverseIndex at or below
            // m_ExpansionIndex and ends the loop.
            while (m_ExpansionIndex < m_ReverseIndex && targetData == null)
            {
                expansion = m_Expansions[m_ExpansionIndex];
                if (!IsValid(expansion))
                {
                    ++m_ExpansionIndex;
                    continue;
                }

                targetData = CreateExpandingOrCollapsingTarget(expansion);
            }

            if (expansion == null || targetData == null)
            {
                return null;
            }

            var target = new ExpansionTarget(
                provider: this,
                node: targetData.Node,
                initialCost: targetData.Cost,
                isExpanding: targetData.IsExpanding,
                unloadingNodes: targetData.UnloadingNodes,
                nodesToDisplay: targetData.NodesToDisplay,
                nodesToHide: targetData.NodesToHide,
                dependencies: targetData.Dependencies)
            {
                IsReverse = targetData.IsReverse
            };

            // A reverse target frees resources without consuming the current entry. For example,
            // with m_ExpansionIndex at 3 and the limiter full, this call returns a collapse and
            // entry 3 is tried again on the next call.
            if (!target.IsReverse)
            {
                ++m_ExpansionIndex;
            }

            return target;
        }

        private TargetData CreateExpandingOrCollapsingTarget(ExpansionInfo expansion)
        {
            if (!expansion.IsExpanding)
            {
                return CreateCollapsingTarget(expansion.Node);
            }

            var targetData = InitializeTargetData(expansion.Node);

            // With Replace refinement, the expanded node itself is hidden as its children are
            // displayed.
            if (expansion.Node.RefinementMode == RefinementMode.Replace)
            {
                targetData.NodesToHide.Add(new NodeTransition(true, expansion.Node));
            }

            // Children are walked depth-first. Already loaded nodes are skipped together with
            // their subtrees. Hosts of extra tilesets pull their own children into the same
            // target, so one target can load a chain of nested tilesets.
            var pendingNodes = new Stack<NodeData>();
            foreach (var child in GetChildNodes(expansion.Node.Id))
            {
                pendingNodes.Push(child);
            }

            while (pendingNodes.Count > 0)
            {
                var data = pendingNodes.Pop();
                // Node 0 is expanded again for each model root added after it expanded; the model
                // roots already loaded, with their tilesets, are not asked for again.
                if (m_EditNodeStates.GetCurrentState(data.Id).IsLoaded)
                {
                    continue;
                }

                if (m_EditNodeStates.HasExtraTilesets(data.Id))
                {
                    foreach (var child in GetChildNodes(data.Id))
                    {
                        pendingNodes.Push(child);
                    }
                }

                var nodeCost = m_EditNodeStates.GetLoadingCost(data.Id);
                targetData.Cost += nodeCost;
                targetData.NodesToDisplay.Add(new NodeTransition(true, data));
            }

            // Dependencies are the executing targets on the nearest ancestor that does not host
            // extra tilesets. Hosts never pass IsValid or IsReversible, so they never get targets
            // of their own.
            var parentId = GetParentId(expansion.Node.ParentId);
            foreach (var dependency in m_ExecutingTargets)
            {
                if (dependency.Node.Id == parentId)
                {
                    targetData.Dependencies.Add(dependency);
                }
            }

            // The cost is taken only if the limiter has room. Otherwise this expansion waits, and
            // the reverse path tries to free resources by collapsing something.
            if (m_Limiter.TryAcquire(targetData.Cost))
            {
                targetData.IsExpanding = true;
                return targetData;
            }

            return ReverseCompletedExpansion();
        }

        private NodeId GetParentId(NodeId immediateParentId)
        {
            // For example, if the immediate parent hosts extra tilesets and its own parent does
            // not, the result is the grandparent. A null id stops the climb.
            var parentId = immediateParentId;
            while (!parentId.IsNull && m_EditNodeStates.HasExtraTilesets(parentId))
            {
                parentId = m_Bvh.GetNodeData(parentId).ParentId;
            }

            return parentId;
        }

        private TargetData ReverseCompletedExpansion()
        {
            // No entries remain between the cursors, so there is nothing to reverse.
            if (m_ReverseIndex <= m_ExpansionIndex)
            {
                return null;
            }

            // The first step looks for a valid collapse entry after the current expansion.
            // m_CollapseIndex keeps its position, so each such entry is returned at most once per
            // evaluation.
            if (m_CollapseIndex < m_ExpansionIndex)
            {
                m_CollapseIndex = m_ExpansionIndex;
            }

            while (++m_CollapseIndex < m_Expansions.Count)
            {
                var expansion = m_Expansions[m_CollapseIndex];
                if (!expansion.IsExpanding && IsValid(expansion))
                {
                    var targetData = CreateCollapsingTarget(expansion.Node);
                    targetData.IsReverse = true;
                    return targetData;
                }
            }

            // Otherwise the walk goes back from the end of the list for a finished expansion that
            // can be undone. Each step shrinks the forward range, so entries at or beyond
            // m_ReverseIndex are not reached again until the next Evaluate.
            while (--m_ReverseIndex > m_ExpansionIndex)
            {
                var expansion = m_Expansions[m_ReverseIndex];
                if (!IsReversible(expansion))
                {
                    continue;
                }

                var targetData = CreateCollapsingTarget(expansion.Node);
                targetData.IsReverse = true;
                return targetData;
            }

            return null;
        }

        private TargetData InitializeTargetData(NodeData node)
        {
            var targetData = new TargetData(node);
            var childNodes = GetChildNodes(node.Id);
            CheckGeometricErrorCoherency(node.GeometricError, childNodes);
            // The node must have children here, because Max throws InvalidOperationException on an
            // empty sequence.
            targetData.ChildError = childNodes.Max(x => x.GeometricError);
            targetData.Node = node;
            return targetData;
        }

        private TargetData CreateCollapsingTarget(NodeData node)
        {
            var targetData = InitializeTargetData(node);

            // A Replace node is shown again. Every child, plus the children reached through
            // extra-tileset hosts, is hidden and unloaded, whatever its current load state.
            if (node.RefinementMode == RefinementMode.Replace)
            {
                targetData.NodesToDisplay.Add(new NodeTransition(false, node));
            }

            var pendingNodes = new Stack<NodeData>();
            foreach (var child in GetChildNodes(node.Id))
            {
                pendingNodes.Push(child);
            }

            while (pendingNodes.Count > 0)
            {
                var data = pendingNodes.Pop();
                if (m_EditNodeStates.HasExtraTilesets(data.Id))
                {
                    foreach (var child in GetChildNodes(data.Id))
                    {
                        pendingNodes.Push(child);
                    }
                }

                targetData.Cost += m_EditNodeStates.GetLoadingCost(data.Id);
                targetData.UnloadingNodes.Add(data);
                targetData.NodesToHide.Add(new NodeTransition(false, data));
            }

            // Targets still running on any hidden node are recorded as dependencies of the
            // collapse.
            targetData.Dependencies.AddRange(GetUnloadingDependencies(targetData.NodesToHide));

            // The cost is released as soon as the target is built, before any unloading runs. The
            // completion callback acquires it again if the collapse fails.
            m_Limiter.Release(targetData.Cost);
            return targetData;
        }

        private bool IsReversible(ExpansionInfo expansion)
        {
            // ignore if not possible
            if (!expansion.IsExpanding)
            {
                // Reversing means collapsing an expansion that has already finished. Every
                // rejection from the third check on marks the expansion skipped. That mark then
                // blocks collapses above it through IsAnyDescendantSkipped, and expansions of its
                // children through GetParent.
                return false;
            }

            if (m_EditNodeStates.HasExtraTilesets(expansion.Node.Id))
            {
                // this is not possible to reverse since it loads additional nodes
                return false;
            }

            if (!IsAlreadyDone(expansion))
            {
                expansion.IsSkipped = true;
                return false;
            }

            if (m_ExecutingTargets.Any(x => x.Node == expansion.Node))
            {
                // a job for the same target is in progress
                expansion.IsSkipped = true;
                return false;
            }

            // ignore if there is an overlap
            var subTree = GetWeightedDescendants(expansion);
            foreach (var subNode in subTree)
            {
                if (subNode.IsSkipped)
                {
                    expansion.IsSkipped = true;
                    return false;
                }
            }

            // The executing targets and, transitively, their dependencies are walked, and
            // issuedTargets keeps a shared dependency from being pushed twice. Any of these
            // targets sitting on a node of the subtree rules the reversal out.
            var issuedTargets = new HashSet<ExpansionTarget>();
            var pendingTargets = new Stack<ExpansionTarget>();

            // add all executing targets
            foreach (var executingTarget in m_ExecutingTargets)
            {
                issuedTargets.Add(executingTarget);
                pendingTargets.Push(executingTarget);
            }

            while (pendingTargets.Count > 0)
            {
                var target = pendingTargets.Pop();

                if (subTree.Any(x => x.Node == target.Node))
                {
                    expansion.IsSkipped = true;
                    return false;
                }

                // if not, we add new run targets
                foreach (var targetDependency in target.Dependencies)
                {
                    if (issuedTargets.Add(targetDependency))
                    {
                        // if it was not seen before, we add it to the stack
                        pendingTargets.Push(targetDependency);
                    }
                }
            }

            return true;
        }

        private bool IsValid(ExpansionInfo expansion)
        {
            // Hosts of extra tilesets are handled inside the target of their nearest non-host
            // ancestor, never on their own.
            if (m_EditNodeStates.HasExtraTilesets(expansion.Node.Id))
            {
                return false;
            }

            if (HasConflictingJob(expansion))
            {
                expansion.IsSkipped = true;
                return false;
            }

            if (IsAlreadyDone(expansion)) // after the conflict expansion as it marks the expansion
            {
                return false;
            }

            foreach (var executingTarget in m_ExecutingTargets)
            {
                if (ReferenceEquals(executingTarget.Node, expansion.Node) && executingTarget.IsExpanding == expansion.IsExpanding)
                {
                    // already doing the ongoing job
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A conflict is found in three ways: the nearest non-host parent expansion is skipped, a
        /// job on the same node runs in the other direction, or a collapse has a skipped
        /// descendant.
        /// </summary>
        private bool HasConflictingJob(ExpansionInfo expansion)
        {
            // this is ignored if the parent is already skipped, it may be all loaded below already conflicting job
            if (GetParent(expansion)?.IsSkipped == true)
            {
                return true;
            }

            foreach (var executingTarget in m_ExecutingTargets)
            {
                if (ReferenceEquals(executingTarget.Node, expansion.Node) && !(executingTarget.IsExpanding == expansion.IsExpanding))
                {
                    // if it's the transition it's fine, otherwise it creates an issue
                    return true;
                }
            }

            if (!expansion.IsExpanding && IsAnyDescendantSkipped(expansion))
            {
                return true;
            }

            return false;
        }

        private void CheckGeometricErrorCoherency(float parentGeoError, List<NodeData> children)
        {
            // Children are checked against the parent only until the first violation. For example,
            // a parent error of 10 with a child at 12 logs once, and every later call returns at
            // once.
            if (!m_FirstGeoValidation)
            {
                return;
            }

            var nodeData = children.FirstOrDefault(x => x.GeometricError > parentGeoError);
            if (nodeData == null)
            {
                return;
            }

            m_FirstGeoValidation = false;
            k_Logger.LogWarning($"The geometric error of a child node ({nodeData.GeometricError}) is bigger than the " +
                $"geometric error of its parent ({parentGeoError}). This may cause the " +
                "system to not work as expected. Future warnings for this issue won't be logged.");
        }

        private ExpansionInfo GetParent(ExpansionInfo expansion)
        {
            // Only expanding entries with a parent index have a parent. The climb passes over
            // entries whose nodes host extra tilesets.
            if (!expansion.IsExpanding || expansion.ParentIndex == -1)
            {
                return null;
            }

            var parent = m_Expansions[expansion.ParentIndex];
            while (m_EditNodeStates.HasExtraTilesets(parent.Node.Id))
            {
                parent = m_Expansions[parent.ParentIndex];
            }

            return parent;
        }

        private bool IsAnyDescendantSkipped(ExpansionInfo expansion)
        {
            // Checks the direct child entries and goes deeper only through hosts of extra
            // tilesets.
            var pendingNodes = new Stack<ExpansionInfo>();
            foreach (var childIndex in expansion.ChildIndices)
            {
                pendingNodes.Push(m_Expansions[childIndex]);
            }

            while (pendingNodes.Count > 0)
            {
                var data = pendingNodes.Pop();
                if (data.IsSkipped)
                {
                    return true;
                }

                if (m_EditNodeStates.HasExtraTilesets(data.Node.Id))
                {
                    foreach (var childIndex in data.ChildIndices)
                    {
                        pendingNodes.Push(m_Expansions[childIndex]);
                    }
                }
            }

            return false;
        }

        private bool IsAlreadyDone(ExpansionInfo expansion)
        {
           // A node with no children counts as done in both directions, since neither loop finds a
           // child that disagrees.
           return (expansion.IsExpanding && AreChildrenLoaded(expansion.Node.Id))
               || (!expansion.IsExpanding && AreChildrenUnloaded(expansion.Node.Id));
        }

        private bool AreChildrenLoaded(NodeId nodeId)
        {
            foreach (var child in GetChildren(nodeId))
            {
                var currentState = m_EditNodeStates.GetCurrentState(child);
                if (!currentState.IsLoaded)
                {
                    return false;
                }
            }

            return true;
        }

        private bool AreChildrenUnloaded(NodeId nodeId)
        {
            foreach (var child in GetChildren(nodeId))
            {
                var currentState = m_EditNodeStates.GetCurrentState(child);
                if (currentState.IsLoaded)
                {
                    return false;
                }
            }

            return true;
        }

        private List<NodeId> GetChildren(NodeId nodeId)
        {
            // Returns the shared buffer, not a copy, so a second call overwrites what the first
            // one returned.
            m_ChildIds.Clear();
            m_Bvh.GetChildren(nodeId, m_ChildIds);
            return m_ChildIds;
        }

        private List<NodeData> GetChildNodes(NodeId nodeId)
        {
            // The ids are copied into a fresh list, so the result survives later GetChildren
            // calls.
            var ids = GetChildren(nodeId);
            var children = new List<NodeData>(ids.Count);
            foreach (var id in ids)
            {
                children.Add(m_Bvh.GetNodeData(id));
            }

            return children;
        }

        private List<ExpansionInfo> GetWeightedDescendants(ExpansionInfo expansion)
        {
            // Returns the nearest descendant entries that do not host extra tilesets, looking
            // through hosts as if their children belonged to this expansion.
            var result = new List<ExpansionInfo>();
            var pendingNodes = new Stack<ExpansionInfo>();
            foreach (var childIndex in expansion.ChildIndices)
            {
                pendingNodes.Push(m_Expansions[childIndex]);
            }

            while (pendingNodes.Count > 0)
            {
                var nodeExpansion = pendingNodes.Pop();
                if (m_EditNodeStates.HasExtraTilesets(nodeExpansion.Node.Id))
                {
                    foreach (var childIndex in nodeExpansion.ChildIndices)
                    {
                        pendingNodes.Push(m_Expansions[childIndex]);
                    }
                }
                else
                {
                    result.Add(nodeExpansion);
                }
            }

            return result;
        }

        private List<ExpansionTarget> GetUnloadingDependencies(List<NodeTransition> descendantNodes)
        {
            // Executing targets are matched by node reference, and the set drops any repeated
            // target.
            var dependencies = new HashSet<ExpansionTarget>();
            foreach (var child in descendantNodes)
            {
                var dependency = m_ExecutingTargets.FirstOrDefault(x => ReferenceEquals(x.Node, child.Node));
                if (dependency != null)
                {
                    dependencies.Add(dependency);
                }
            }

            return dependencies.ToList();
        }

        /// <summary>
        /// Scratch result of building a target, which CreateExpansionTarget copies into a new
        /// ExpansionTarget. IsExpanding is set only after TryAcquire succeeds, so it stays false
        /// for collapses.
        /// </summary>
        private class TargetData
        {
            public TargetData(NodeData node)
            {
                Node = node;
            }

            public bool IsReverse { get; set; }

            public NodeData Node { get; set; }

            public bool IsExpanding { get; set; }

            public float ChildError { get; set; }

            public ResourceRequest Cost { get; set; }

            public List<NodeTransition> NodesToHide { get; } = new List<NodeTransition>();

            public List<NodeTransition> NodesToDisplay { get; } = new List<NodeTransition>();

            public List<NodeData> UnloadingNodes { get; } = new List<NodeData>();

            public List<ExpansionTarget> Dependencies { get; } = new List<ExpansionTarget>();
        }
    }
}
