/*
 * Internal source that streams metadata instances for query parameters and fetches the path
 * collection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.Metadata
{
    internal interface IMetadataDataSource
    {
        IAsyncEnumerable<MetadataInstance> GetMetadataAsync(GetMetadataParameters parameters, CancellationToken cancellationToken);
        Task<MetadataPathCollection> GetAllPathsAsync();
    }
}
