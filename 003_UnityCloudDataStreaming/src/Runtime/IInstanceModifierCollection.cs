using System;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Collection of instance modifiers.
    /// </summary>
    public interface IInstanceModifierCollection : IDisposable
    {
        /// <summary>
        /// Add a modifier.
        /// </summary>
        /// <param name="modifier">Modifier to add.</param>
        void Add(InstanceModifier modifier);

        /// <summary>
        /// Remove a modifier.
        /// </summary>
        /// <param name="modifier">Modifier to remove.</param>
        void Remove(InstanceModifier modifier);
    }
}
