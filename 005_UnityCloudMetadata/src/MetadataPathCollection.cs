using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a collection of metadata paths.
    /// </summary>
    public readonly struct MetadataPathCollection : IEnumerable<MetadataPath>
    {
        /// <summary>
        /// A null value means all paths are selected, while an empty list means no paths are
        /// selected; callers must keep these two cases distinct.
        /// </summary>
        internal readonly IReadOnlyCollection<MetadataPath> Paths;

        /// <summary>
        /// An object that defines that all the metadata must be returned from the service.
        /// </summary>
        public static MetadataPathCollection All { get; } = new ((IEnumerable<MetadataPath>)null);

        /// <summary>
        /// An object that defines that no metadata must be returned from the service.
        /// </summary>
        public static MetadataPathCollection None { get; } = new (new List<MetadataPath>());

#nullable enable
        /// <summary>
        /// Contains a collection of paths that must be returned from the service.
        /// </summary>
        /// <param name="paths">The metadata must be returned from the service.</param>
        public MetadataPathCollection(IEnumerable<string> paths) : this(paths?.Select(each => new MetadataPath(each))) { }

        /// <inheritdoc cref="MetadataPathCollection(IEnumerable{string})" />
        /// <param name="paths">The metadata must be returned from the service.</param>
        public MetadataPathCollection(params string[] paths) : this((IEnumerable<string>)paths) { }

        internal MetadataPathCollection(IEnumerable<MetadataPath>? paths)
        {
            // Copies the paths; a null input stays null, which yields All semantics.
            Paths = paths?.ToList();
        }

        internal MetadataPathCollection(params MetadataPath[] paths) : this((IEnumerable<MetadataPath>) paths) { }
#nullable disable

        public IEnumerator<MetadataPath> GetEnumerator()
        {
            // Both All and a default struct enumerate as empty, so enumeration cannot tell All
            // from None; check Paths for null instead.
            return Paths?.GetEnumerator() ?? Enumerable.Empty<MetadataPath>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
