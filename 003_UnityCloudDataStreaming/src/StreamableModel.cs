using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming
{
    /// <summary>
    /// A model whose root is at a known <see cref="Uri"/>, on the web or on disk; its resources are fetched through a
    /// provider serving both kinds of URI.
    /// </summary>
    internal sealed class StreamableModel : IStreamableModel
    {
        readonly Uri m_RootUri;
        readonly IResourceProvider m_Provider;

        /// <inheritdoc />
        public ModelStreamId Id { get; } = ModelStreamId.Create();

        /// <summary>
        /// Web resources are fetched without authentication.
        /// </summary>
        public StreamableModel(Uri rootUri)
        {
            m_RootUri = rootUri;
            m_Provider = ResourceProviderFactory.CreateCompositeProvider();
        }

        /// <summary>
        /// Web resources are fetched through the given client, which authenticates them.
        /// </summary>
        public StreamableModel(Uri rootUri, IServiceHttpClient serviceHttpClient)
        {
            m_RootUri = rootUri;
            m_Provider = ResourceProviderFactory.CreateCompositeProvider(serviceHttpClient);
        }

        /// <inheritdoc />
        public Task<Uri> GetRootUriAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(m_RootUri);
        }

        /// <inheritdoc />
        public Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            return m_Provider.Request(uri, cancellationToken);
        }

        /// <inheritdoc />
        public Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            return m_Provider.Request(uri, options, cancellationToken);
        }
    }
}
