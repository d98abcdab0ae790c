/*
 * Flattens a node hierarchy into a list of ExpansionInfo entries that refer to each other by list
 * index. Nodes come from a priority queue seeded with the root. Each expanded node with children
 * adds one expanding entry and queues its children with priority errorSpecification /
 * geometricError, so the queue's ordering decides the visit order. A collapsed node instead
 * appends its whole subtree at once as non-expanding entries, reversed so deeper nodes precede
 * shallower ones, with every index rewritten to match. A dequeued leaf adds nothing.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    class ExpansionEvaluatorV2
    {
        readonly IEditTargetState m_TargetState;
        readonly IEditNodeStates m_EditNodeStates;

        readonly INodeDataReader m_NodeDataReader;
        readonly INodeDataGetter m_NodeDataGetter;

        /// <summary>
        /// Items pair a node with the index of its parent's entry in the results, or -1 for the
        /// root.
        /// </summary>
        readonly PriorityQueue<(NodeId, int)> m_ExpandQueue = new PriorityQueue<(NodeId, int)>();
        readonly List<NodeId> m_ChildIds = new List<NodeId>();

        public ExpansionEvaluatorV2(
            IEditTargetState targetState,
            IEditNodeStates editNodeStates,
            INodeDataReader nodeDataReader,
            INodeDataGetter nodeDataGetter)
        {
            m_TargetState = targetState;
            m_EditNodeStates = editNodeStates;
            m_NodeDataReader = nodeDataReader;
            m_NodeDataGetter = nodeDataGetter;
        }

        /// <summary>
        /// A fresh result list is built on each call, and the Unity time is read again for each
        /// dequeued node.
        /// </summary>
        public List<ExpansionInfo> GetAllExpansions()
        {
            m_ExpandQueue.Clear();
            m_ExpandQueue.Enqueue(0, (m_NodeDataReader.RootNode, -1));

            var expansions = new List<ExpansionInfo>();
            
            while (m_ExpandQueue.Count > 0)
            {
                var (nodeId, parentIndex) = m_ExpandQueue.Dequeue();
                GetNodeExpansion(nodeId, parentIndex, Time.timeAsDouble, expansions);
            }

            return expansions;
        }

        void GetNodeExpansion(NodeId nodeId, int parentIndex, double time, List<ExpansionInfo> results)
        {
            if (!m_NodeDataReader.NodeHasChildren(nodeId))
                return;

            var nodeTargetState = m_TargetState.GetTargetState(nodeId, time);
            var nodeData = m_NodeDataGetter.GetNodeData(nodeId);

            var baseIndex = results.Count;
            if (nodeTargetState.IsCollapsed)
            {
                // The subtree root is appended first so that the loop below walks outward from it.
                results.Add(new ExpansionInfo(parentIndex, m_NodeDataGetter.GetNodeData(nodeId), false));
                
                // Breadth first barrage into results
                for (var i = baseIndex; i < results.Count; ++i)
                {
                    // The loop bound grows as entries are appended, so the loop ends once a whole
                    // level adds no children.
                    var current = results[i];
                    // childIds is the shared scratch list; it is read fully before the next
                    // GetChildren call refills it.
                    var childIds = GetChildren(current.Node.Id);
                    for (int j = 0; j < childIds.Count; ++j)
                    {
                        // A child's index is known before the child is added: the children of
                        // results[i] take the next free slots, results.Count + j, in order.
                        current.ChildIndices.Add(results.Count + j);
                    }

                    foreach (var childId in childIds)
                    {
                        results.Add(new ExpansionInfo(i, m_NodeDataGetter.GetNodeData(childId), false));
                    }
                }

                // Establish parent-child index
                if (parentIndex >= 0)
                    results[parentIndex].ChildIndices.Add(results.Count - 1);
                
                // Reverse order of new items and correct their recorded indices
                var newCount = results.Count - baseIndex;
                // Before the reverse, the subtree root sits at baseIndex and the last appended
                // entry at results.Count - 1. The reverse swaps them, which is why the parent was
                // given results.Count - 1 above: root, c1, c2 at 5 to 7 become c2, c1, root, with
                // the root at 7.
                results.Reverse(baseIndex, newCount);
                for (var i = baseIndex; i < results.Count; i++)
                {
                    var item = results[i];
                    // After reversing, an index i in the new block moves to base + count - 1 - (i
                    // - base). For example, with base 5 and count 3, index 5 becomes 7 and index 7
                    // becomes 5. The subtree root's parent lies before the block and keeps its index.
                    if (item.ParentIndex >= baseIndex)
                        item.ParentIndex = newCount -1 - (item.ParentIndex - baseIndex) + baseIndex;
                    // Every child index points inside the block, so all of them are remapped; only
                    // a parent index can point before it.
                    for (var j = 0; j < item.ChildIndices.Count; j++)
                    {
                        var childIndex = item.ChildIndices[j];
                        item.ChildIndices[j] = newCount - 1 - (childIndex - baseIndex) + baseIndex;
                    }
                }
            }
            else if (nodeTargetState.IsExpanded)
            {
                // The new entry will land at baseIndex, so the parent can record that index before
                // the entry is appended.
                if (parentIndex >= 0)
                    results[parentIndex].ChildIndices.Add(baseIndex);
                
                results.Add(new ExpansionInfo(parentIndex, nodeData, true));
                
                var childIds = GetChildren(nodeId);
                foreach (var childId in childIds)
                {
                    // A zero geometric error gives float infinity here, or NaN when the error
                    // specification is also zero, rather than an exception.
                    var geometricError = m_NodeDataReader.GetGeometricError(childId);
                    var errorSpecification = m_EditNodeStates.GetErrorSpecification(childId);
                    // Each child records this entry's index as its parent; a child that turns out
                    // to be a leaf never adds itself to this entry's ChildIndices.
                    m_ExpandQueue.Enqueue(errorSpecification / geometricError, (childId, baseIndex));
                }
            }
            else
            {
                throw new System.NotSupportedException("targetState must be collapsed or expanded.");
            }
        }

        /// <summary>
        /// Returns the shared scratch list, so the result is valid only until the next call.
        /// </summary>
        List<NodeId> GetChildren(NodeId nodeId)
        {
            m_ChildIds.Clear();
            m_NodeDataReader.GetChildren(nodeId, m_ChildIds);
            return m_ChildIds;
        }
    }

    /// <summary>
    /// One node of the flat result. ParentIndex and ChildIndices are positions in the list built by
    /// GetAllExpansions, and a ParentIndex of -1 marks an entry with no parent entry.
    /// </summary>
    class ExpansionInfo
    {
        public List<int> ChildIndices { get; } = new List<int>();
        
        public ExpansionInfo(int parentIndex, NodeData node, bool isExpanding)
        {
            ParentIndex = parentIndex;
            Node = node;
            IsExpanding = isExpanding;
            // IsSkipped starts false; nothing in these classes sets it afterwards.
            IsSkipped = false;
        }
        
        public int ParentIndex {get; set;}
        public NodeData Node {get;}
        public bool IsExpanding {get;}
        public bool IsSkipped {get; set;}
    }
}
