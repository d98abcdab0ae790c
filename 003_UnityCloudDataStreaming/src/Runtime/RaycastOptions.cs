using System;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Options for a Raycast.
    /// </summary>
    [Flags]
    public enum RaycastOptions
    {
        /// <summary>
        /// Default behaviour.
        /// </summary>
        None,
        
        /// <summary>
        /// Only find visible instances.
        /// </summary>
        ExcludeHidden = (1 << 0),
    }
}
