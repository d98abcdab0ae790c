using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a hierarchical path within the metadata of a service, composed of string segments.
    /// </summary>
    public readonly struct MetadataPath : IEnumerable<string>
    {
        /// <summary>
        /// Null only for default(MetadataPath); the constructors always assign a list.
        /// </summary>
        readonly IReadOnlyCollection<string> m_Path;

#nullable enable
        /// <summary>
        /// Constructs a <see cref="MetadataPath" /> object, which defines a path within the metadata of a service.
        /// <param name="path">The path contained in the service's metadata.</param>
        /// </summary>
        public MetadataPath(IEnumerable<string> path)
        {
            // Copies the segments so that later changes to the caller's sequence do not affect the
            // path.
            m_Path = path.ToList();
        }

        /// <inheritdoc cref="MetadataPath(IEnumerable{string})" />
        /// <param name="path">The path contained in the service's metadata.</param>
        public MetadataPath(params string[] path) : this((IEnumerable<string>)path) { }
#nullable disable

        public IEnumerator<string> GetEnumerator()
        {
            // Handles a default struct, so enumeration yields nothing instead of throwing.
            return m_Path?.GetEnumerator() ?? Enumerable.Empty<string>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Joins the segments with dots, so a path of "a" and "b" becomes "a.b". Unlike
        /// enumeration, this is not guarded against the null path of a default struct.
        /// </summary>
        public override string ToString()
        {
            return string.Join('.', m_Path);
        }
    }
}
