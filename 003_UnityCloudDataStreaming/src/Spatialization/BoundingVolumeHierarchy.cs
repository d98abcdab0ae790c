using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// The tree of every streamed node on the stage. The root NodeId(0) exists from the start and
    /// holds <see cref="NodeData.Placeholder"/>; each model's top node is one of its children.
    /// A node's id is its index in the node list and is never reused, so per-node arrays indexed
    /// by id, as in EditNodeStates, stay valid after removals.
    /// </summary>
    class BoundingVolumeHierarchy : INodeDataGetter, IEditHierarchyNodes, INodeDataReader
    {
        const int k_InitialCapacity = 1000;

        readonly List<Node> m_Nodes = new List<Node>(k_InitialCapacity);

        /// <summary>
        /// The children of a node, in the order they were added, in the block its ChildrenBlockId
        /// names. Blocks of removed nodes are reused.
        /// </summary>
        readonly List<List<int>> m_ChildrenBlocks = new List<List<int>>();
        readonly Stack<int> m_FreeBlocks = new Stack<int>();

        public BoundingVolumeHierarchy()
        {
            var root = Node.Default;
            root.Data = NodeData.Placeholder;
            root.Level = 0;
            m_Nodes.Add(root);
        }

        public NodeId RootNode => new NodeId(0);

        /// <summary>
        /// The new node goes last among its parent's children. Its data keeps the id it was given;
        /// the caller sets NodeData.Id from the result.
        /// </summary>
        public NodeId AddNode(NodeId parent, NodeData data)
        {
            ValidateNode(parent);

            var id = m_Nodes.Count;
            var parentNode = m_Nodes[parent.Id];
            if (parentNode.ChildrenBlockId < 0)
            {
                parentNode.ChildrenBlockId = AllocateBlock();
                m_Nodes[parent.Id] = parentNode;
            }

            m_ChildrenBlocks[parentNode.ChildrenBlockId].Add(id);

            var node = Node.Default;
            node.Data = data;
            node.Parent = parent.Id;
            node.Level = parentNode.Level + 1;
            m_Nodes.Add(node);

            return new NodeId(id);
        }

        /// <summary>
        /// Removes the node with all its descendants and detaches it from its parent. The root
        /// cannot be removed.
        /// </summary>
        public void RemoveNode(NodeId nodeId)
        {
            ValidateNode(nodeId);
            if (nodeId == RootNode)
            {
                throw new InvalidOperationException("The root node cannot be removed.");
            }

            var parentNode = m_Nodes[m_Nodes[nodeId.Id].Parent];
            m_ChildrenBlocks[parentNode.ChildrenBlockId].Remove(nodeId.Id);

            var pending = new Stack<int>();
            pending.Push(nodeId.Id);
            while (pending.Count > 0)
            {
                var id = pending.Pop();
                var node = m_Nodes[id];
                if (node.ChildrenBlockId >= 0)
                {
                    var block = m_ChildrenBlocks[node.ChildrenBlockId];
                    foreach (var child in block)
                    {
                        pending.Push(child);
                    }

                    block.Clear();
                    m_FreeBlocks.Push(node.ChildrenBlockId);
                }

                m_Nodes[id] = Node.Default;
            }
        }

        public void UpdateNode(NodeId nodeId, NodeData data)
        {
            ValidateNode(nodeId);
            var node = m_Nodes[nodeId.Id];
            node.Data = data;
            m_Nodes[nodeId.Id] = node;
        }

        public bool HasNode(NodeId nodeId)
        {
            // Removed nodes are reset to Node.Default, whose level is -1.
            return nodeId.Id >= 0 && nodeId.Id < m_Nodes.Count && m_Nodes[nodeId.Id].Level >= 0;
        }

        public bool NodeHasChildren(NodeId nodeId)
        {
            var blockId = m_Nodes[nodeId.Id].ChildrenBlockId;
            return blockId >= 0 && m_ChildrenBlocks[blockId].Count > 0;
        }

        /// <summary>
        /// Appends the children to the list without clearing it first.
        /// </summary>
        public void GetChildren(NodeId nodeId, List<NodeId> result)
        {
            var blockId = m_Nodes[nodeId.Id].ChildrenBlockId;
            if (blockId < 0)
            {
                return;
            }

            foreach (var child in m_ChildrenBlocks[blockId])
            {
                result.Add(new NodeId(child));
            }
        }

        /// <summary>
        /// A copy of the children, so the hierarchy may change while the result is enumerated.
        /// </summary>
        public IEnumerable<NodeId> GetChildren(NodeId nodeId)
        {
            var result = new List<NodeId>();
            GetChildren(nodeId, result);
            return result;
        }

        /// <summary>
        /// The root's parent is NodeId.Null.
        /// </summary>
        public NodeId GetParent(NodeId nodeId)
        {
            return new NodeId(m_Nodes[nodeId.Id].Parent);
        }

        public NodeData GetNodeData(NodeId nodeId)
        {
            return m_Nodes[nodeId.Id].Data;
        }

        public ModelStreamId GetModelStreamId(NodeId nodeId)
        {
            return m_Nodes[nodeId.Id].Data.ModelStreamId;
        }

        public DoubleBounds GetBounds(NodeId nodeId)
        {
            return m_Nodes[nodeId.Id].Data.AbsoluteBounds;
        }

        public float GetGeometricError(NodeId nodeId)
        {
            return m_Nodes[nodeId.Id].Data.GeometricError;
        }

        public RefinementMode GetRefinementMode(NodeId nodeId)
        {
            return m_Nodes[nodeId.Id].Data.RefinementMode;
        }

        int AllocateBlock()
        {
            if (m_FreeBlocks.Count > 0)
            {
                return m_FreeBlocks.Pop();
            }

            m_ChildrenBlocks.Add(new List<int>());
            return m_ChildrenBlocks.Count - 1;
        }

        void ValidateNode(NodeId nodeId)
        {
            if (!HasNode(nodeId))
            {
                throw new ArgumentException($"{nodeId} is not in the hierarchy.", nameof(nodeId));
            }
        }
    }
}
