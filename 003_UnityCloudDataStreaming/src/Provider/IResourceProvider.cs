/*
 * Declares cancellable resource requests for a URI, with or without request options. The response
 * is nullable, so callers must handle null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Provider
{
    interface IResourceProvider
    {
        Task<IResourceResponse?> Request(Uri uri, CancellationToken cancellationToken);
        Task<IResourceResponse?> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken);
    }
}
