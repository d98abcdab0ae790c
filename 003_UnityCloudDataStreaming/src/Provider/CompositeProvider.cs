/*
 * Routes each resource request by URI scheme: file URIs go to the local provider and all others go
 * to the remote one. Both overloads apply the same test and pass the options and cancellation
 * token through unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Provider
{
    sealed class CompositeProvider : IResourceProvider
    {
        public CompositeProvider(IResourceProvider remoteProvider, IResourceProvider localProvider)
        {
            m_RemoteProvider = remoteProvider;
            m_LocalProvider = localProvider;
        }

        public async Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
            {
                return await m_LocalProvider.Request(uri, cancellationToken);
            }
            return await m_RemoteProvider.Request(uri, cancellationToken);
        }

        public async Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
            {
                return await m_LocalProvider.Request(uri, options, cancellationToken);
            }
            return await m_RemoteProvider.Request(uri, options, cancellationToken);
        }

        readonly IResourceProvider m_RemoteProvider;
        readonly IResourceProvider m_LocalProvider;
    }
}
