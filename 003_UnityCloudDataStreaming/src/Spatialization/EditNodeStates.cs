using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    class EditNodeStates : IEditNodeStates
    {
        const int k_InitialDetailNodeCapacity = 1000;

        readonly IEditHierarchyNodes m_EditHierarchyNodes;
        readonly ResourceRequest m_DefaultNodeCost;

        public float UnloadDelay { get; set; } = 2f;
        NodeState[] m_States = new NodeState[k_InitialDetailNodeCapacity];

        public EditNodeStates(IEditHierarchyNodes editHierarchyNodes, ResourceRequest defaultNodeCost)
        {
            m_EditHierarchyNodes = editHierarchyNodes;
            m_DefaultNodeCost = defaultNodeCost;
            m_States[m_EditHierarchyNodes.RootNode.Id] = new NodeState
            {
                CurrentState = new CurrentState((byte)3),
                TargetState = TargetState.Collapsed,
                ErrorSpecification = float.MaxValue
            };
        }

        public bool WasLoaded(NodeId nodeId)
        {
            return m_States[nodeId.Id].WasLoaded;
        }

        public void SetWasLoaded(NodeId nodeId, bool value)
        {
            m_States[nodeId.Id].WasLoaded = value;
        }

        public bool HasExtraTilesets(NodeId nodeId)
        {
            return m_States[nodeId.Id].HasExtraTilesets;
        }

        public void SetHasExtraTilesets(NodeId nodeId, bool value)
        {
            m_States[nodeId.Id].HasExtraTilesets = value;
        }

        public ResourceRequest GetLoadingCost(NodeId nodeId)
        {
            return m_States[nodeId.Id].LoadingCost;
        }

        public void SetLoadingCost(NodeId nodeId, ResourceRequest cost)
        {
            m_States[nodeId.Id].LoadingCost = cost;
        }

        /// <inheritdoc />
        public NodeId AddNode(NodeId parentId, NodeData data)
        {
            var newNodeId = m_EditHierarchyNodes.AddNode(parentId, data);

            if (m_States.Length <= newNodeId.Id)
            {
                // The array grows by doubling once. This covers any new id up to twice the old
                // length, which holds when ids are handed out one after another.
                var newArray = new NodeState[m_States.Length * 2];
                Array.Copy(m_States, newArray, m_States.Length);
                m_States = newArray;
            }

            // Every new node starts out collapsed and not loaded. It gets the largest possible
            // error specification, so it has not yet been given a real error target. Its loading
            // cost is the shared default until SetLoadingCost replaces it.
            m_States[newNodeId.Id] = new NodeState
            {
                CurrentState = new CurrentState(0),
                TargetState = TargetState.Collapsed,
                ErrorSpecification = float.MaxValue,
                LoadingCost = m_DefaultNodeCost
            };

            return newNodeId;
        }

        public CurrentState GetCurrentState(NodeId nodeId)
        {
            return m_States[nodeId.Id].CurrentState;
        }

        public void SetCurrentState(NodeId nodeId, CurrentState currentState)
        {
            m_States[nodeId.Id].CurrentState = currentState;
        }

        public TargetState GetTargetState(NodeId nodeId, double time)
        {
            // NodeState is a class, so this is a reference to the stored entry. Writing
            // TimeUntilCollapse below changes the stored state, not a copy.
            var state = m_States[nodeId.Id];

            // If this node is not flagged as collapsed, we accept the state as-is.
            if (!state.TargetState.IsCollapsed)
                return state.TargetState;

            // If this node is explicitly flagged as collapsed, we start a timer to
            // delay unloading of detail until visually they disappear.
            if (state.TimeUntilCollapse < 0.0)
            {
                // A negative TimeUntilCollapse means no timer is running. The first collapsed
                // query arms the timer and keeps the node expanded for UnloadDelay more seconds.
                // For example, at time 10 with a delay of 2, the node stays expanded until 12.
                state.TimeUntilCollapse = time + UnloadDelay;
                return TargetState.Expanded;
            }

            // Once the deadline has passed, the collapse goes through. The timer is not reset
            // here, so it stays armed until SetTimeUntilCollapse is called.
            return state.TimeUntilCollapse < time
                ? TargetState.Collapsed
                : TargetState.Expanded;
        }

        public void SetTargetState(NodeId nodeId, TargetState targetState)
        {
            m_States[nodeId.Id].TargetState = targetState;
        }

        public float GetErrorSpecification(NodeId nodeId)
        {
            return m_States[nodeId.Id].ErrorSpecification;
        }

        public void SetErrorSpecification(NodeId nodeId, float errorSpecification)
        {
            m_States[nodeId.Id].ErrorSpecification = errorSpecification;
        }
        
        /// <summary>
        /// Pass a negative value to clear the timer, so the next collapsed query starts a new
        /// delay.
        /// </summary>
        public void SetTimeUntilCollapse(NodeId nodeId, double timeUntilCollapse)
        {
            m_States[nodeId.Id].TimeUntilCollapse = timeUntilCollapse;
        }

        class NodeState
        {
            /// <summary>
            /// The current state of the detail.
            /// </summary>
            public CurrentState CurrentState { get; set; }

            /// <summary>
            /// The target state of the detail.
            /// </summary>
            public TargetState TargetState { get; set; }

            /// <summary>
            /// The approximate amount of memory and compute resources required to load this node.
            /// </summary>
            public ResourceRequest LoadingCost { get; set; }

            /// <summary>
            /// True if the detail was loaded before, indicating we should use it as placeholder.
            /// </summary>
            public bool WasLoaded { get; set; }

            /// <summary>
            /// True if this detail has extra tilesets to be loaded.
            /// </summary>
            /// <remarks>
            /// Using a flag during evaluation prevents traversing deeper into the hierarchy when met.
            /// </remarks>
            public bool HasExtraTilesets { get; set; }

            public float ErrorSpecification { get; set; }
            
            /// <summary>
            /// Absolute time in the clock passed to GetTargetState. A negative value means no
            /// collapse timer is armed.
            /// </summary>
            public double TimeUntilCollapse { get; set; }
        }
    }
}
