using System;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;

namespace Unity.Cloud.Metadata.AssetManager
{
    /// <summary>
    /// Extension methods for MetadataRepositoryFactory.
    /// </summary>
    public static class MetadataRepositoryFactoryExtensions
    {
        /// <summary>
        /// The placeholders are filled in order: project, asset, version, dataset. The trailing
        /// slash keeps the dataset segment when System.Uri resolves a relative path against this
        /// base.
        /// </summary>
        const string k_MetadataEndpoint = "/assets/metadata/v1beta2/projects/{0}/assets/{1}/versions/{2}/datasets/{3}/";

        /// <summary>
        /// Create a metadata respository for an existing Dataset object.
        /// </summary>
        /// <param name="factory">The factory.</param>
        /// <param name="dataset">An Asset Manager dataset.</param>
        /// <param name="serviceHttpClient">An instance of IServiceHttpClient.
        /// <param name="serviceHostResolver">The target environment entity host resolver.
        /// See <see cref="ServiceClientFactory.Create"/> for in-depth details about how to acquire these.</param>
        /// <returns>Returns a metadata repository.</returns>
        public static IMetadataRepository Create(this MetadataRepositoryFactory factory, IDataset dataset, IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            // The Uri constructor throws if the resolved string is not an absolute URI. A null
            // dataset throws when its descriptor is read.
            var baseUri = new Uri(serviceHostResolver.GetResolvedRequestUri(string.Format(k_MetadataEndpoint, dataset.Descriptor.ProjectId, dataset.Descriptor.AssetId, dataset.Descriptor.AssetVersion, dataset.Descriptor.DatasetId)));
            return factory.Create(serviceHttpClient, baseUri);
        }
    }
}
