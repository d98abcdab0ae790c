using System;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a single value in the metadata structure, encapsulating the underlying data.
    /// </summary>
    public class MetadataValue : MetadataContainer
    {
        readonly object m_Value;

        internal MetadataValue(object value)
        {
            m_Value = value;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // A null value renders as an empty string.
            return m_Value?.ToString() ?? string.Empty;
        }

        /// <inheritdoc />
        public override double ToNumber()
        {
            return Convert.ToDouble(m_Value);
        }

        /// <summary>
        /// Passes the raw boxed value to the converter, which handles any failure.
        /// </summary>
        internal T ConvertTo<T>(Func<object, T> converter) => converter.Invoke(m_Value);
    }
}
