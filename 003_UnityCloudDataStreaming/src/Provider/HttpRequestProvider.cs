/*
 * Fetches resources over HTTP through an injectable IHttpClient, either whole or as a byte range.
 * The raw response is wrapped in ResourceResponse, which keeps the HttpResponseMessage alive until
 * it is disposed. It also turns range or not-found failures into an error format that marks the
 * response unsuccessful. Content type comes from the response header, falling back to the request
 * path's extension.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Provider
{
    class HttpRequestProvider : IResourceProvider
    {
        /// <summary>
        /// Owns the HttpResponseMessage, and its content can only be read before Dispose.
        /// </summary>
        class ResourceResponse : IResourceResponse, IDisposable
        {
            readonly IContentTypeGetter m_ContentTypeGetter;
            HttpResponseMessage m_Response;
            readonly string m_ErrorFormat;

            public ResourceResponse(IContentTypeGetter contentTypeGetter, HttpResponseMessage response, string errorFormat = null)
            {
                m_ContentTypeGetter = contentTypeGetter;
                m_Response = response;
                m_ErrorFormat = errorFormat;
            }

            public void Dispose()
            {
                // Dispose can be called more than once, because the second call finds the field
                // null.
                if (m_Response == null)
                    return;

                m_Response.Dispose();
                m_Response = null;
            }

            /// <summary>
            /// With a format, the status code is inserted at {0}. Without one, the bare status name
            /// such as InternalServerError is returned.
            /// </summary>
            string IResourceResponse.Error => string.IsNullOrEmpty(m_ErrorFormat)
                ? m_Response.StatusCode.ToString()
                : string.Format(m_ErrorFormat, m_Response.StatusCode.ToString());

            /// <summary>
            /// Any error format forces failure even when the HTTP status succeeded. For example, a
            /// 200 answer to a ranged request counts as failed.
            /// </summary>
            bool IResourceResponse.IsSuccessStatusCode => m_Response.IsSuccessStatusCode && string.IsNullOrEmpty(m_ErrorFormat);

            async Task<byte[]> IResourceResponse.GetContentAsByteAsync() => await m_Response.Content.ReadAsByteArrayAsync();

            async Task<string> IResourceResponse.GetContentAsStringAsync() => await m_Response.Content.ReadAsStringAsync();

            /// <summary>
            /// The server's media type wins. When the header is absent, the type is inferred from
            /// the request path's local part.
            /// </summary>
            string IResourceResponse.GetContentType() => m_Response.Content.Headers.ContentType?.MediaType ??
                                                        m_ContentTypeGetter.GetContentType(m_Response.RequestMessage.RequestUri.LocalPath);
        }

        readonly IContentTypeGetter m_ContentTypeGetter;
        readonly IHttpClient m_Client;

        static readonly ProfilerPayloadMarker k_MarkerPayload = new ProfilerPayloadMarker("HttpRequestProvider", ProfilerCounter.Downloads, ProfilerCounter.PayloadSizeCounter);

        public HttpRequestProvider(IContentTypeGetter contentTypeGetter) :
            this(contentTypeGetter, new Unity.Cloud.Common.Runtime.UnityHttpClient()) {}

        public HttpRequestProvider(IContentTypeGetter contentTypeGetter, IHttpClient httpClient)
        {
            m_ContentTypeGetter = contentTypeGetter;
            m_Client = httpClient;
        }

        public async Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            // The request message is disposed once the wrapped response is returned, while the
            // response itself lives on in ResourceResponse.
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                return await RequestInternal(request, cancellationToken);
            }
        }

        public async Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // HTTP ranges are inclusive, so Offset 100 with Length 50 asks for bytes 100-149.
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(options.Offset, options.Offset + options.Length - 1);
                return await RequestInternal(request, cancellationToken);
            }
        }

        async Task<IResourceResponse> RequestInternal(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The profiling count covers the whole send and is closed when the method returns.
            using var counter = k_MarkerPayload.AutoCount(request.RequestUri);
            var response = await m_Client.SendAsync(request, cancellationToken);
            bool isRanged = request.Headers.Range != null;
            var acceptRanges = response.Headers.AcceptRanges;
            // Unranged requests pass this check unconditionally. Ranged ones need Accept-Ranges
            // listing bytes and a 206 status, so a server that ignores the range and sends the
            // whole body fails.
            bool isSuccess = !isRanged || (acceptRanges != null && acceptRanges.Contains("bytes") && response.StatusCode == System.Net.HttpStatusCode.PartialContent);
            string errorFormat = null;
            // Braces in the URI are doubled, since the messages below are format strings.
            var uriText = request.RequestUri.ToString().Replace("{", "{{").Replace("}", "}}");
            // A failed range takes priority over a 404. Other non-success statuses get no format
            // and report just the status name.
            if (isRanged && !isSuccess)
                errorFormat = $"Failed partial content request for URI [{uriText}]: {{0}}";
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                errorFormat = $"Failed request for URI [{uriText}]: {{0}}";

            // Ownership of the response passes to the wrapper.
            return new ResourceResponse(m_ContentTypeGetter, response, errorFormat);
        }
    }
}
