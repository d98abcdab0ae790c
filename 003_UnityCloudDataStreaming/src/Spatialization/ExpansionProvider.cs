/*
 * Builds a spatial node hierarchy from tilesets and hands out expansion targets one at a time,
 * linking each new target to still-running targets that touch the same nodes. One
 * BoundingVolumeHierarchy, created in the constructor, is shared as the node data getter, the
 * editable hierarchy and the input to the target state controller and the expansion evaluator.
 * AddRootTileset and AddTileset push nodes through CreateNode into that hierarchy, then call
 * Update. GetNextExpansion refreshes target state from the observers, drains the evaluator into a
 * queue and passes each target through Dequeue. Dequeue wires in dependencies and tracks the
 * target until it completes.
 */
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Mathematics;
using UnityEngine;
using Unity.Cloud.HighPrecision.Runtime;


namespace Unity.Cloud.DataStreaming.Spatialization
{
    internal sealed class ExpansionProvider : IExpansionProvider, ITargetStateController
    {
        /// <summary>
        /// The same hierarchy instance also backs EditHierarchyNodes and the evaluator, so nodes
        /// added through m_EditNodeStates are what GetNodeData reads back.
        /// </summary>
        private readonly INodeDataGetter m_NodeDataGetter;
        private readonly IReadOnlyCollection<IStageObserver> m_Observers;
        private readonly List<NodeId> m_NewNodes = new List<NodeId>();
        /// <summary>
        /// Targets computed by the evaluator but not yet handed out; Update invalidates and drops
        /// them.
        /// </summary>
        private readonly Queue<ExpansionTarget> m_Queue = new Queue<ExpansionTarget>();
        /// <summary>
        /// Targets handed out since the last Update; a completed target removes itself through its
        /// CompleteCallback.
        /// </summary>
        private readonly List<ExpansionTarget> m_ExecutingTargets = new List<ExpansionTarget>();

        // After a new update, check if expansions might have a dependency on previous ones and add them if pertinent
        private readonly List<ExpansionTarget> m_ExecutingTargetsAfterUpdate = new List<ExpansionTarget>();
        private readonly ITargetStateController m_TargetStateController;
        private readonly EditNodeStates m_EditNodeStates;
        private readonly ExpansionEvaluator m_ExpansionEvaluator;

        public IEditNodeStates EditNodeStates => m_EditNodeStates;

        public INodeDataGetter NodeDataGetter => m_NodeDataGetter;

        public IEditHierarchyNodes EditHierarchyNodes { get; }
        /// <summary>
        /// Both members only forward to the inner controller built over the same hierarchy.
        /// </summary>
        public void UpdateTargetState(IEnumerable<IStageObserver> observers) => m_TargetStateController.UpdateTargetState(observers);
        public void MarkNodeForRemoval(NodeId nodeId) => m_TargetStateController.MarkNodeForRemoval(nodeId);
        public float UnloadDelay { get; set; } = 2f;

        public ExpansionProvider(ITransformValuesAccessor stageTransform,
            ModelTransformCollection modelTransforms,
            IReadOnlyCollection<IStageObserver> observers)
        {
            var hierarchy = new BoundingVolumeHierarchy();
            m_NodeDataGetter = hierarchy;
            m_Observers = observers;
            EditHierarchyNodes = hierarchy;
            var nodesState = new EditNodeStates(hierarchy, default);
            m_TargetStateController = new TargetStateController(hierarchy, nodesState, stageTransform, modelTransforms);
            m_EditNodeStates = nodesState;
            m_ExpansionEvaluator = new ExpansionEvaluator(m_EditNodeStates, m_EditNodeStates, hierarchy, hierarchy);
        }

        public Task AddRootTileset(ModelStreamId modelId, IHierarchyNode hierarchy, Uri baseUri)
        {
            // The root tileset uses node 0 as both its root and its parent, and isRoot makes the
            // node always expand.
            CreateNode(new NodeId(0), new NodeId(0), hierarchy, baseUri, modelId, true);
            Update(); // Update so that any new GetExpansion() calls will include this hierarchy.
            return Task.CompletedTask;
        }

        public void AddTileset(NodeId parent, IHierarchyNode hierarchy, Uri baseUri)
        {
            // Breadth-first expansion of the hierarchy tree.
            var queue = new Queue<(NodeId, IHierarchyNode)>();
            queue.Enqueue((parent, hierarchy));

            while (queue.Count > 0)
            {
                var (currParentId, currNode) = queue.Dequeue();
                NodeId rootId = currParentId;

                // The first argument is always the tileset's attachment node, so every node from
                // one call shares it as RootId. For example, with parent P, tileset node A and
                // child B: A gets parent P, root P, and B gets parent A, root P.
                NodeId currNodeId = CreateNode(parent, rootId, currNode, baseUri, ModelStreamId.None);
                foreach (IHierarchyNode childNode in currNode.GetChildren())
                {
                    queue.Enqueue((currNodeId, childNode));
                }
            }

            Update(); // Update so that any new GetExpansion() calls will include this hierarchy.
        }

        public void Update()
        {
            // Work already started stays tracked in the second list, so targets dequeued after
            // this Update can still depend on it, while m_ExecutingTargets starts empty.
            m_ExecutingTargetsAfterUpdate.AddRange(m_ExecutingTargets);
            m_ExecutingTargets.Clear();

            while (m_Queue.Count > 0)
            {
                // Queued targets were computed before the hierarchy changed, so they are marked
                // invalid and discarded; the next GetNextExpansion asks the evaluator again.
                m_Queue.Dequeue().SetInvalid();
            }
        }

        private NodeId CreateNode(NodeId rootId, NodeId parentId, IHierarchyNode node, Uri baseUri, ModelStreamId modelId, bool isRoot = false)
        {
            var parentData = m_NodeDataGetter.GetNodeData(parentId);

            // Compute transforms and transform dependent values
            var toParent = node.ToUnityFromSource(parentData.Transform);
            var refinement = parentData.RefinementMode;
            var transform = node.GetTransform();
            // Combines the parent's frame, converted into Unity space, with the node's own
            // transform; the bounds below are computed in this combined frame.
            toParent = math.mul(toParent, transform);
            refinement = node.GetRefinement(refinement);
            var absoluteBounds = node.GetBoundingVolume(toParent);

            // Setup node uri's
            IUriCollection toChild = new UriCollection(node.GetUris(baseUri));

            // Compute geometric error
            float geometricError = node.GetGeometricError();
            // Scales the node's error by the inherited multiplier, e.g. 8 × 0.5 = 4. The
            // multiplier itself is copied unchanged to the child.
            geometricError *= parentData.DetailMultiplier;

            // Prepare source from unity matrix to store in the node.
            var local = node.ToSourceFromUnity(toParent);

            // A node given ModelStreamId.None inherits its parent's model id, so only root
            // tilesets set a new one.
            var nodeData = new NodeData
            {
                AbsoluteBounds = absoluteBounds,
                AlwaysExpand = isRoot,
                DetailMultiplier = parentData.DetailMultiplier,
                GeometricError = geometricError,
                ModelStreamId = modelId == ModelStreamId.None ? parentData.ModelStreamId : modelId,
                RefinementMode = refinement,
                RootId = rootId,
                ParentId = parentId,
                Transform = local,
                Uris = toChild
            };

            var childNodeId = m_EditNodeStates.AddNode(parentId, nodeData);

            // The id only exists once AddNode returns, so it is assigned after the node has been
            // added.
            nodeData.Id = childNodeId;
            m_NewNodes.Add(childNodeId);
            return childNodeId;
        }

        public IExpansionTarget GetNextExpansion()
        {
            // Already-queued targets are served first; observers and the evaluator are only
            // consulted when the queue is empty.
            if (m_Queue.Count > 0)
            {
                return Dequeue();
            }

            m_TargetStateController.UpdateTargetState(m_Observers);

            // Get next invalid nodes from the evaluator
            foreach (var expansion in m_ExpansionEvaluator.GetNodesToUpdate())
            {
                m_Queue.Enqueue(expansion);
            }

            // When the evaluator yields nothing, callers get ExpansionTarget.Empty instead of
            // null.
            return m_Queue.Count == 0 ? ExpansionTarget.Empty : Dequeue();
        }

        private IExpansionTarget Dequeue()
        {
            var target = m_Queue.Dequeue();

            // Make dependencies to the targets we have started
            if (m_ExecutingTargetsAfterUpdate.Count > 0)
            {
                // Only the nodes a target shows or hides count toward overlap with running
                // targets.
                var affectedNodes = target.NodesToDisplay.Select(n => n.Node)
                    .Concat(target.NodesToHide.Select(n=> n.Node)).ToList();

                foreach (var executingTarget in m_ExecutingTargetsAfterUpdate)
                {
                    // Invalidated targets no longer need to finish first, so they are not added as
                    // dependencies.
                    if (executingTarget.IsInvalid())
                        continue;
                    if (executingTarget.NodesToDisplay.Select(n => n.Node)
                        .Concat(executingTarget.NodesToHide.Select(n=> n.Node))
                        .Intersect(affectedNodes).Any())
                    {
                        target.AddDependency(executingTarget);
                    }
                }
            }

            m_ExecutingTargets.Add(target);
            // Completion removes the target from both tracking lists, so a finished target never
            // becomes a later dependency.
            target.CompleteCallback += (_) =>
            {
                m_ExecutingTargets.Remove(target);
                m_ExecutingTargetsAfterUpdate.Remove(target);
            };
            // StartCallback may be null; it runs before the target is returned to the caller.
            target.StartCallback?.Invoke();
            return target;
        }

    }
}
