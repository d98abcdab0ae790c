namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Lighting facility for the material.
    /// </summary>
    public enum MaterialLighting
    {
        /// <summary>
        /// Full lit physically based rendering.
        /// </summary>
        Lit,
        
        /// <summary>
        /// Unlit rendering where only the albedo is visible.
        /// </summary>
        Unlit
    }
}
