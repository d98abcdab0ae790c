/*
 * Wraps a list of metadata containers as a JSON array, passing count, indexing and enumeration
 * straight to that list, so callers can walk it as an IReadOnlyList.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a JSON array containing multiple metadata containers, organized in a read-only sequential collection.
    /// </summary>
    public class MetadataArray : MetadataContainer, IReadOnlyList<MetadataContainer>
    {
        readonly IReadOnlyList<MetadataContainer> m_Values;

        internal MetadataArray(IReadOnlyList<MetadataContainer> values)
        {
            // Null is rejected here, so every member can use m_Values without a check. The
            // caller's list is stored by reference, so later changes to it show through this view.
            m_Values = values ?? throw new ArgumentNullException(nameof(values));
        }

        #region Implementation of IEnumerable

        /// <inheritdoc />
        public IEnumerator<MetadataContainer> GetEnumerator()
        {
            // Enumeration order and failures come from the wrapped list's own enumerator.
            return m_Values.GetEnumerator();
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic enumeration reuses the generic enumerator, so both yield the same items.
            return GetEnumerator();
        }

        #endregion

        #region Implementation of IReadOnlyCollection<out MetadataContainer>

        /// <inheritdoc />
        public int Count => m_Values.Count;

        #endregion

        #region Implementation of IReadOnlyList<out MetadataContainer>

        /// <inheritdoc />
        public MetadataContainer this[int index] => m_Values[index];

        #endregion
    }
}
