using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// Decides from the observers which nodes should be expanded. A node's bounds are placed in
    /// the world by its model's transform and then the stage's; each observer gives the error it
    /// accepts at those bounds, and the smallest of them is the node's error specification. The
    /// node is expanded when that specification is below its geometric error, and collapsed
    /// otherwise.
    /// </summary>
    class TargetStateController : ITargetStateController
    {
        readonly BoundingVolumeHierarchy m_Hierarchy;
        readonly IEditNodeStates m_NodeStates;
        readonly ITransformValuesAccessor m_StageTransform;
        readonly ModelTransformCollection m_ModelTransforms;

        /// <summary>
        /// Nodes marked for removal keep their removed target state; they and their descendants
        /// are passed over by every later update.
        /// </summary>
        readonly HashSet<NodeId> m_RemovedNodes = new HashSet<NodeId>();

        // Buffers reused by each update; null world matrices stand for models that were removed.
        readonly List<IStageObserver> m_Observers = new List<IStageObserver>();
        readonly Dictionary<ModelStreamId, double4x4?> m_WorldMatrices = new Dictionary<ModelStreamId, double4x4?>();
        readonly Stack<(NodeId Id, bool IsParentExpanded)> m_PendingNodes = new Stack<(NodeId, bool)>();
        readonly List<NodeId> m_ChildIds = new List<NodeId>();

        public TargetStateController(BoundingVolumeHierarchy hierarchy, IEditNodeStates nodeStates,
            ITransformValuesAccessor stageTransform, ModelTransformCollection modelTransforms)
        {
            m_Hierarchy = hierarchy;
            m_NodeStates = nodeStates;
            m_StageTransform = stageTransform;
            m_ModelTransforms = modelTransforms;
        }

        /// <summary>
        /// Walks the whole hierarchy from the root. Nodes that always expand (the root and each
        /// model's top node) and nodes that host extra tilesets are expanded whatever the
        /// observers say, since they have no content of their own to show. The children of a
        /// collapsed node are collapsed too, without asking the observers. With no observer, every
        /// other node is collapsed.
        /// </summary>
        public void UpdateTargetState(IEnumerable<IStageObserver> observers)
        {
            m_Observers.Clear();
            m_Observers.AddRange(observers);
            m_WorldMatrices.Clear();
            var stageMatrix = ToMatrix(m_StageTransform.Get());

            m_PendingNodes.Clear();
            m_PendingNodes.Push((m_Hierarchy.RootNode, true));
            while (m_PendingNodes.Count > 0)
            {
                var (nodeId, isParentExpanded) = m_PendingNodes.Pop();
                if (m_RemovedNodes.Contains(nodeId) || !m_Hierarchy.HasNode(nodeId))
                {
                    continue;
                }

                // The nodes of a removed model leave the hierarchy with it: its loader and presenter
                // root are gone, so they cannot be collapsed and unloaded through them.
                var data = m_Hierarchy.GetNodeData(nodeId);
                if (!data.AlwaysExpand && GetWorldMatrix(data.ModelStreamId, stageMatrix) == null)
                {
                    MarkNodeForRemoval(nodeId);
                    m_Hierarchy.RemoveNode(nodeId);
                    continue;
                }

                var isExpanded = isParentExpanded && IsExpanded(nodeId, data, stageMatrix);
                if (isExpanded)
                {
                    m_NodeStates.SetTargetState(nodeId, TargetState.Expanded);
                    // Clears the collapse timer, so the next collapse waits the full unload delay
                    // again.
                    m_NodeStates.SetTimeUntilCollapse(nodeId, -1.0);
                }
                else
                {
                    m_NodeStates.SetTargetState(nodeId, TargetState.Collapsed);
                }

                m_ChildIds.Clear();
                m_Hierarchy.GetChildren(nodeId, m_ChildIds);
                foreach (var childId in m_ChildIds)
                {
                    m_PendingNodes.Push((childId, isExpanded));
                }
            }
        }

        /// <summary>
        /// The node keeps this state until it leaves the hierarchy; its descendants are left as
        /// they are.
        /// </summary>
        public void MarkNodeForRemoval(NodeId nodeId)
        {
            m_RemovedNodes.Add(nodeId);
            m_NodeStates.SetTargetState(nodeId, TargetState.Removed);
        }

        /// <summary>
        /// Also records the node's error specification, which the evaluation uses to order
        /// expansions. Nodes that always expand get 0, so they come first.
        /// </summary>
        bool IsExpanded(NodeId nodeId, NodeData data, double4x4 stageMatrix)
        {
            if (data.AlwaysExpand)
            {
                m_NodeStates.SetErrorSpecification(nodeId, 0f);
                return true;
            }

            var worldMatrix = GetWorldMatrix(data.ModelStreamId, stageMatrix).Value;
            var worldBounds = DoubleBounds.Transform3x4(data.AbsoluteBounds, worldMatrix);
            var errorSpecification = GetErrorSpecification(worldBounds);
            m_NodeStates.SetErrorSpecification(nodeId, errorSpecification);

            return m_NodeStates.HasExtraTilesets(nodeId) || errorSpecification < data.GeometricError;
        }

        float GetErrorSpecification(DoubleBounds worldBounds)
        {
            var input = new ObserverInputData(worldBounds);
            var errorSpecification = float.MaxValue;
            foreach (var observer in m_Observers)
            {
                errorSpecification = math.min(errorSpecification, observer.GetErrorSpecification(input));
            }

            return errorSpecification;
        }

        /// <summary>
        /// Stage from model: the stage's transform times the model's, read once per model and
        /// update.
        /// </summary>
        double4x4? GetWorldMatrix(ModelStreamId modelId, double4x4 stageMatrix)
        {
            if (m_WorldMatrices.TryGetValue(modelId, out var worldMatrix))
            {
                return worldMatrix;
            }

            worldMatrix = m_ModelTransforms.TryGetTransform(modelId, out var modelTransform)
                ? math.mul(stageMatrix, ToMatrix(modelTransform.Get()))
                : (double4x4?)null;
            m_WorldMatrices.Add(modelId, worldMatrix);
            return worldMatrix;
        }

        /// <summary>
        /// Translation, rotation and uniform scale as one matrix, applied scale first.
        /// </summary>
        internal static double4x4 ToMatrix(TransformValues values)
        {
            var q = values.Rotation.value;
            double x = q.x, y = q.y, z = q.z, w = q.w;
            double s = values.Scale;
            var p = values.Position;
            return new double4x4(
                (1 - 2 * (y * y + z * z)) * s, 2 * (x * y - w * z) * s, 2 * (x * z + w * y) * s, p.x,
                2 * (x * y + w * z) * s, (1 - 2 * (x * x + z * z)) * s, 2 * (y * z - w * x) * s, p.y,
                2 * (x * z - w * y) * s, 2 * (y * z + w * x) * s, (1 - 2 * (x * x + y * y)) * s, p.z,
                0, 0, 0, 1);
        }
    }
}
