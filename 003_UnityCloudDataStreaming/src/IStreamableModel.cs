/*
 * A model identified by an ID that resolves its root URI asynchronously. It fetches resources by
 * URI, optionally with request options, and every call takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Provider;

namespace Unity.Cloud.DataStreaming
{
    interface IStreamableModel
    {
        ModelStreamId Id { get; }
        Task<Uri> GetRootUriAsync(CancellationToken cancellationToken);

        Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken);
        Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken);
    }
}
