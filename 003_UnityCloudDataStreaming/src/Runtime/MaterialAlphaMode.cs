namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Alpha mode for the material
    /// </summary>
    public enum MaterialAlphaMode
    {
        /// <summary>
        /// Opaque material.
        /// </summary>
        Opaque,
        
        /// <summary>
        /// Double sided transparency.
        /// </summary>
        Transparent,

        /// <summary>
        /// Alpha cutoff.
        /// </summary>
        AlphaClip
    }
}
