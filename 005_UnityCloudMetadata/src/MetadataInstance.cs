using System.Collections.Generic;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// A metadata instance that is part of a service's metadata structure.
    /// </summary>
    public sealed class MetadataInstance
    {
        /// <summary>
        /// The instance's identifier.
        /// </summary>
        public InstanceId Id { get; }

        /// <summary>
        /// The instance's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// A list of the instance's ancestor identifiers.
        /// </summary>
        public IReadOnlyList<InstanceId> AncestorIds { get; }

        /// <summary>
        /// Whether the instance has any child.
        /// </summary>
        public bool HasChildren { get; }

        /// <summary>
        /// The instance's retrieved metadata.
        /// </summary>
        public MetadataObject Properties { get; }

        /// <summary>
        /// The instance's retrieved geometry.
        /// </summary>
        public Geometry Geometry { get; }

        /// <summary>
        /// Geometry is always constructed from geometryMetadata, so a null argument would make the
        /// Geometry constructor throw on its first lookup.
        /// </summary>
        internal MetadataInstance(
            InstanceId id, 
            string name,
            IReadOnlyList<InstanceId> ancestorIds,
            bool hasChildren,
            MetadataObject properties,
            MetadataObject geometryMetadata)
        {
            Id = id;
            Name = name;
            AncestorIds = ancestorIds;
            // The remaining values are stored as given, with no copy and no validation.
            HasChildren = hasChildren;
            Properties = properties;
            Geometry = new Geometry(geometryMetadata);
        }
    }
}
