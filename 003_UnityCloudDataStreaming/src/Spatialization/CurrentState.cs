namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// What a node is now, as two flags in one byte: bit 0 is loaded and bit 1 is visible, so 3
    /// is loaded and visible and 0 is neither. The setters return a new value and leave this one
    /// unchanged.
    /// </summary>
    readonly struct CurrentState
    {
        const byte k_Loaded = 1;
        const byte k_Visible = 2;

        readonly byte m_Flags;

        public CurrentState(byte flags)
        {
            m_Flags = flags;
        }

        public CurrentState(bool loaded, bool visible)
        {
            m_Flags = (byte)((loaded ? k_Loaded : 0) | (visible ? k_Visible : 0));
        }

        public bool IsLoaded => (m_Flags & k_Loaded) != 0;
        public bool IsVisible => (m_Flags & k_Visible) != 0;

        /// <summary>
        /// Keeps the loaded flag: a hidden node still holds its content.
        /// </summary>
        public CurrentState SetHidden()
        {
            return new CurrentState((byte)(m_Flags & ~k_Visible));
        }

        /// <summary>
        /// Clears both flags, since content that is unloaded cannot be shown.
        /// </summary>
        public CurrentState SetUnloaded()
        {
            return new CurrentState(0);
        }
    }
}
