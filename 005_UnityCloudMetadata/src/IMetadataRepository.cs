using System.Threading.Tasks;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Represents a repository of metadata.
    /// </summary>
    public interface IMetadataRepository
    {
        /// <summary>
        /// Gets all the unique metadata paths for the associated collection asynchronously.
        /// </summary>
        /// <returns>A task which will return a metadata path collection.</returns>
        public Task<MetadataPathCollection> GetAllPathsAsync();

        /// <summary>
        /// Creates a query configured to obtain metadata instances.
        /// </summary>
        /// <returns>An enumerable query which will filter metadata based on the configured query parameters.</returns>
        public MetadataQuery Query();
    }
}
