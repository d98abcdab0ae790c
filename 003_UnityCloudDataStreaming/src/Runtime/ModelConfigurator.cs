using System;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Encapsulates configuration for a <see cref="ModelStream"/>. 
    /// </summary>
    public sealed class ModelConfigurator
    {
        /// <summary>
        /// Only internal code creates configurators; callers then fill one in through a From
        /// method.
        /// </summary>
        internal ModelConfigurator() { }

        /// <summary>
        /// <see cref="IStreamableModel"/> that contains data about the streamable model. Populated by the <see cref="ModelConfigurator"/>s From{x} functions.
        /// </summary>
        internal IStreamableModel StreamableModel { get; private set; }

        /// <summary>
        /// Configures an unauthenticated model can be fetched from the provided <see cref="Uri"/>.
        /// </summary>
        public void FromUri(Uri uri)
        {
            Validate.IsNotNull(uri, nameof(uri));
            var model = new StreamableModel(uri);
            FromStreamableModel(model);
        }

        /// <summary>
        /// Configures a model to be fetched from the provided <see cref="Uri"/> and <see cref="IServiceHttpClient"/>.
        /// The <see cref="IServiceHttpClient"/> is used to authenticate requests for models.
        /// </summary>
        public void FromUri(Uri uri, IServiceHttpClient serviceHttpClient)
        {
            Validate.IsNotNull(uri, nameof(uri));
            Validate.IsNotNull(serviceHttpClient, nameof(serviceHttpClient));
            var model = new StreamableModel(uri, serviceHttpClient);
            FromStreamableModel(model);
        }

        internal void FromStreamableModel(IStreamableModel model) { StreamableModel = model; }
    }
}
