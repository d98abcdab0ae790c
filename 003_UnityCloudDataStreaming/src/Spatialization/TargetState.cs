namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// What a node should become: collapsed shows the node itself, expanded shows its children in
    /// its place or beside it, and removed takes it out of the evaluation for good.
    /// </summary>
    readonly struct TargetState
    {
        const byte k_Collapsed = 0;
        const byte k_Expanded = 1;
        const byte k_Removed = 2;

        readonly byte m_Value;

        TargetState(byte value)
        {
            m_Value = value;
        }

        /// <summary>
        /// The default value, so a state that was never set reads as collapsed.
        /// </summary>
        public static TargetState Collapsed => new TargetState(k_Collapsed);
        public static TargetState Expanded => new TargetState(k_Expanded);
        public static TargetState Removed => new TargetState(k_Removed);

        public bool IsCollapsed => m_Value == k_Collapsed;
        public bool IsExpanded => m_Value == k_Expanded;
        public bool IsRemoved => m_Value == k_Removed;
    }
}
