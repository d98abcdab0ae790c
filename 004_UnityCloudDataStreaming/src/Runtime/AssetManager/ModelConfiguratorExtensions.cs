using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.AssetManager;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Runtime.AssetManager
{
    /// <summary>
    /// Provides extension methods for the <see cref="ModelConfigurator"/> class.
    /// </summary>
    public static class ModelConfiguratorExtensions
    {
        /// <summary>
        /// Configures the model to be streamed from the specified asset.
        /// </summary>
        /// <param name="configurator">The configurator to extend.</param>
        /// <param name="asset">The asset containing the streamable model.</param>
        /// <param name="serviceHttpClient">The service client for making HTTP requests.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="asset"/> or <paramref name="serviceHttpClient"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the asset does not contain a streamable dataset.
        /// </exception>
        public static void FromAsset(this ModelConfigurator configurator, IAsset asset, IServiceHttpClient serviceHttpClient)
        {
            // Checked here so a null argument fails at configuration time; inside
            // StreamableDataset a null asset would only fail when the root URI is first requested.
            Validate.IsNotNull(asset, nameof(asset));
            // The client is handed to the provider factory at construction, so it must be present
            // up front.
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));

            // Construction does no network work; asset contents are only checked when the root URI
            // is requested, so an asset without a streamable dataset does not fail here.
            var streamable = new StreamableDataset(asset, serviceHttpClient);
            configurator.FromStreamableModel(streamable);
        }

        /// <summary>
        /// Configures the model to be streamed from the specified asset using a specific dataset tag.
        /// </summary>
        /// <param name="configurator">The configurator to extend.</param>
        /// <param name="asset">The asset containing the streamable model.</param>
        /// <param name="tag">The tag identifying the dataset.</param>
        /// <param name="serviceHttpClient">The service client for making HTTP requests.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="asset"/>, <paramref name="tag"/>, or <paramref name="serviceHttpClient"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the asset does not contain a streamable dataset.
        /// </exception>
        public static void FromAsset(this ModelConfigurator configurator, IAsset asset, string tag, IServiceHttpClient serviceHttpClient)
        {
            Validate.IsNotNull(asset, nameof(asset));
            // Null is rejected here even though the lookup would treat a null or blank tag as "any
            // linked dataset"; an empty or whitespace tag still gets through and has that effect.
            Validate.IsNotNull(tag, nameof(tag));
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));

            var streamable = new StreamableDataset(asset, tag, serviceHttpClient);
            configurator.FromStreamableModel(streamable);
        }

        /// <summary>
        /// Configures the model to be streamed from the specified asset using a specific dataset tag and file name.
        /// </summary>
        /// <param name="configurator">The configurator to extend.</param>
        /// <param name="asset">The asset containing the streamable model.</param>
        /// <param name="tag">The tag identifying the dataset.</param>
        /// <param name="fileName">The file name of the streamable model within the dataset.</param>
        /// <param name="serviceHttpClient">The service client for making HTTP requests.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="asset"/>, <paramref name="tag"/>, <paramref name="fileName"/>,
        /// or <paramref name="serviceHttpClient"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the asset does not contain a streamable dataset.
        /// </exception>
        public static void FromAsset(this ModelConfigurator configurator, IAsset asset, string tag, string fileName, IServiceHttpClient serviceHttpClient)
        {
            Validate.IsNotNull(asset, nameof(asset));
            Validate.IsNotNull(tag, nameof(tag));
            // Only null is rejected; an empty name passes and fails later, when the root lookup
            // finds no such file.
            Validate.IsNotNull(fileName, nameof(fileName));
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));

            var streamable = new StreamableDataset(asset, tag, fileName, serviceHttpClient);
            configurator.FromStreamableModel(streamable);
        }

        /// <summary>
        /// Configures the model to be streamed from the specified dataset.
        /// </summary>
        /// <param name="configurator">The configurator to extend.</param>
        /// <param name="dataset">The dataset containing the streamable model.</param>
        /// <param name="serviceHttpClient">The service client for making HTTP requests.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="dataset"/> or <paramref name="serviceHttpClient"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the dataset does not contain a streamable model.
        /// </exception>
        public static void FromDataset(this ModelConfigurator configurator, IDataset dataset, IServiceHttpClient serviceHttpClient)
        {
            // Null is rejected up front; a dataset missing the root file only fails when the root
            // URI is requested.
            Validate.IsNotNull(dataset, nameof(dataset));
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));

            var streamable = new StreamableDataset(dataset, serviceHttpClient);
            configurator.FromStreamableModel(streamable);
        }

        /// <summary>
        /// Configures the model to be streamed from the specified dataset using a specific file name.
        /// </summary>
        /// <param name="configurator">The configurator to extend.</param>
        /// <param name="dataset">The dataset containing the streamable model.</param>
        /// <param name="fileName">The file name of the streamable model within the dataset.</param>
        /// <param name="serviceHttpClient">The service client for making HTTP requests.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="dataset"/>, <paramref name="fileName"/>, or <paramref name="serviceHttpClient"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown when the dataset does not contain a streamable model.
        /// </exception>
        public static void FromDataset(this ModelConfigurator configurator, IDataset dataset, string fileName, IServiceHttpClient serviceHttpClient)
        {
            Validate.IsNotNull(dataset, nameof(dataset));
            // Only null is rejected; an empty or wrong name surfaces later as an ArgumentException
            // from the root lookup.
            Validate.IsNotNull(fileName, nameof(fileName));
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));

            var streamable = new StreamableDataset(dataset, fileName, serviceHttpClient);
            configurator.FromStreamableModel(streamable);
        }
    }
}
