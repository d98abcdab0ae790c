using System;

namespace Unity.Cloud.DataStreaming.Decoding
{
    /// <summary>
    /// Identifier for a rendered object, wrapping a 64-bit value; 0 is reserved as the null id.
    /// </summary>
    readonly struct RenderObjectId
    {
        readonly long m_Uuid;

        /// <summary>
        /// Initializes a new instance of the <see cref="RenderObjectId"/> struct.
        /// </summary>
        public RenderObjectId(long uuid)
        {
            m_Uuid = uuid;
        }

        /// <summary>
        /// Convert to a <see cref="long"/>.
        /// </summary>
        public static explicit operator long(RenderObjectId instanceId) => instanceId.m_Uuid;

        /// <summary>
        /// Convert from a <see cref="long"/>.
        /// </summary>
        public static explicit operator RenderObjectId(long uuid) => new(uuid);

        /// <inheritdoc cref="ValueType.ToString"/>
        public override string ToString()
        {
            return $"{nameof(RenderObjectId)}: {m_Uuid}";
        }

        /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
        public bool Equals(RenderObjectId other)
        {
            // Equality and hashing use only the wrapped value, so two ids built from the same long
            // are interchangeable.
            return m_Uuid == other.m_Uuid;
        }

        /// <inheritdoc cref="object.Equals(object)"/>
        public override bool Equals(object obj)
        {
            return obj is RenderObjectId id && Equals(id);
        }

        /// <inheritdoc cref="object.GetHashCode()"/>
        public override int GetHashCode()
        {
            return m_Uuid.GetHashCode();
        }

        /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
        public static bool operator==(RenderObjectId first, RenderObjectId second)
        {
            return first.m_Uuid == second.m_Uuid;
        }

        /// <inheritdoc cref="object.Equals(object)"/>
        public static bool operator!=(RenderObjectId first, RenderObjectId second)
        {
            return first.m_Uuid != second.m_Uuid;
        }

        /// <summary>
        /// A <see cref="RenderObjectId"/> with a null value.
        /// </summary>
        public static RenderObjectId Null => new(0L);
    }
}
