/*
 * Wraps an integer ID with value equality, so separately created instances holding the same number
 * match as dictionary keys.
 */
using System;

namespace Unity.Cloud.DataStreaming.Picking
{
    class PickableId : IEquatable<PickableId>
    {
        readonly int m_Id;
        public int Id => m_Id;

        public PickableId(int id) { m_Id = id; }

        public bool Equals(PickableId other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return m_Id == other.m_Id;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // The exact type check means an instance never equals an object of a derived type.
            if (obj.GetType() != GetType())
                return false;

            return Equals((PickableId)obj);
        }

        /// <summary>
        /// The hash is the ID itself, which matches Equals comparing only the ID.
        /// </summary>
        public override int GetHashCode() { return m_Id; }
        public override string ToString() { return m_Id.ToString(); }
    }
}
