/*
 * Wraps a string-keyed dictionary of metadata containers as a read-only JSON object. Lookups,
 * counts and key and value views pass to that dictionary, and TryGetValue treats a null entry as
 * missing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a JSON object containing key-value pairs of strings and values of different types.
    /// </summary>
    public class MetadataObject : MetadataContainer,
        IReadOnlyDictionary<string, MetadataContainer>
    {
        /// <summary>
        /// Values may be any container subtype, such as nested objects, arrays or single values.
        /// </summary>
        readonly Dictionary<string, MetadataContainer> m_Properties;

        /// <summary>
        /// The dictionary is stored by reference with no copy, so later edits by its builder show
        /// through this object.
        /// </summary>
        internal MetadataObject(Dictionary<string, MetadataContainer> properties)
        {
            m_Properties = properties;
        }

        #region Implementation of IEnumerable

        /// <inheritdoc />
        public IEnumerator<KeyValuePair<string, MetadataContainer>> GetEnumerator()
        {
            // Each pair is rebuilt as a new KeyValuePair, lazily, over the live dictionary.
            return m_Properties.Select(keyValuePair => new KeyValuePair<string, MetadataContainer>(keyValuePair.Key, keyValuePair.Value)).GetEnumerator();
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Implementation of IReadOnlyDictionary<string,MetadataValue>

        /// <inheritdoc />
        public bool ContainsKey(string key)
        {
            // A key whose value is null still counts as present here, unlike in TryGetValue.
            return m_Properties.ContainsKey(key);
        }

        /// <inheritdoc />
        public bool TryGetValue(string key, out MetadataContainer value)
        {
            m_Properties.TryGetValue(key, out value);
            // Success is reported only for a non-null value. For example, with {"a": null},
            // ContainsKey("a") is true but TryGetValue("a", out v) returns false with v null.
            return value != null;
        }

        /// <inheritdoc />
        public override MetadataContainer this[string key] => m_Properties[key];

        /// <inheritdoc />
        public IEnumerable<string> Keys => m_Properties.Keys;

        /// <inheritdoc />
        public IEnumerable<MetadataContainer> Values => m_Properties.Values;

        /// <inheritdoc />
        public int Count => m_Properties.Count;

        #endregion
    }
}
