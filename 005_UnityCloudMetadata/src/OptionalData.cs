using System;
using System.Linq;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// A class containing available options for optional data, which allows to specify which additional fields to include in query results.
    /// </summary>
    [Serializable]
    public class OptionalData
    {
        [Flags]
        public enum Fields
        {
            None = 0,
            Id = 1 << 0,
            Name = 1 << 1,
            AncestorIds = 1 << 2,
            HasChildren = 1 << 3,
            Geometry = 1 << 4,
            /// <summary>
            /// Every bit is set, so HasFlag is true for every member; GetFieldNames lists only the fields.
            /// </summary>
            Everything = -1
        }

        Fields m_Fields;

        public OptionalData(Fields fields)
        {
            m_Fields = fields;
        }

        internal bool HasField(Fields field)
        {
            return m_Fields.HasFlag(field);
        }

        internal string[] GetFieldNames()
        {
            // Null tells the request to omit the fields list.
            if (m_Fields == Fields.None)
            {
                return null;
            }

            return Enum.GetValues(typeof(Fields))
                .Cast<Fields>()
                .Where(x => x != Fields.None && x != Fields.Everything && m_Fields.HasFlag(x))
                .Select((Fields x) => x.ToString())
                .ToArray();
        }
    }
}
