using System;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a container for one or more values, such as arrays or objects.
    /// </summary>
    /// <remarks>
    /// Essentially a wrapper for the JSON structure. <br />
    /// See <see cref="MetadataObject"/> and <see cref="MetadataArray"/> for concrete implementations.
    /// </remarks>
    public abstract class MetadataContainer
    {
        /// <summary>
        /// Keyed access is supported only by object containers; this base implementation always
        /// throws.
        /// </summary>
        public virtual MetadataContainer this[string key]
        {
            get => throw new InvalidOperationException($"Cannot access child value on {GetType()}.");
            set => throw new InvalidOperationException($"Cannot set child value on {GetType()}.");
        }

        /// <summary>
        /// Converts the current container to a Number, if it is a numeric type.
        /// </summary>
        public virtual double ToNumber()
        {
            throw new InvalidOperationException("Cannot be cast as a number.");
        }
    }
}
