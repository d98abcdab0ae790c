using System;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata
{
    /// <summary>
    /// Creates a new <see cref="IMetadataRepository"/> instance; using input parameters provided by the user. <br />
    /// </summary>
    /// <remarks>
    /// Since this object is responsible for the client's connection to a metadata service, they should generally not be created or disposed frequently. <br />
    /// Furthermore, they should not be used to store state such as caching. <br />
    /// Also, users should not mix methods on references returned by threads unless otherwise documented. <br />
    /// </remarks>
    public sealed class MetadataRepositoryFactory
    {
        /// <summary>
        /// Wires an HTTP data source to the given client and base URI; each call builds a new
        /// repository and data source.
        /// </summary>
        internal IMetadataRepository Create(IServiceHttpClient serviceHttpClient, Uri uri)
        {
            return new MetadataRepository(new HttpMetadataDataSource(serviceHttpClient, uri));
        }
    }
}
