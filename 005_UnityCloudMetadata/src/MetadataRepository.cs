/*
 * Forwards path listing straight to its data source, and starts each query with the data source's
 * GetMetadataAsync as the fetch step.
 */
using System;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    class MetadataRepository : IMetadataRepository
    {
        readonly IMetadataDataSource m_DataSource;

        public MetadataRepository(IMetadataDataSource metadataDataSource)
        {
            m_DataSource = metadataDataSource;
        }

        public async Task<MetadataPathCollection> GetAllPathsAsync()
        {
            return await m_DataSource.GetAllPathsAsync();
        }

        public MetadataQuery Query()
        {
            // Each call returns a new query with no parent, unbounded depth and the default 1000
            // results per request.
            return new MetadataQuery(m_DataSource.GetMetadataAsync,
                InstanceId.None, int.MaxValue,
                QueryOptions.DefaultMaxResultsPerRequest);
        }
    }
}
