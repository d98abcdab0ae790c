/*
 * Sends GET requests through a replaceable RequestDelegate. The default implementation drives a
 * UnityWebRequest by yielding until it completes and then validates any byte range. The result is
 * copied into a self-contained ResourceResponse holding either text or bytes, so the web request
 * can be disposed when DefaultRequest returns. Request wraps every call in a profiling counter,
 * and the overload without options sends default options, which means no range.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Provider
{
    class UnityWebRequestProvider : IResourceProvider
    {
        public sealed class ResourceResponse : IResourceResponse, IDisposable
        {
            readonly string m_Type;
            readonly byte[] m_Data;
            readonly string m_Text;

            /// <summary>
            /// Success requires both a Success result and no error format. The error text is
            /// request.error, inserted into the format when there is one.
            /// </summary>
            public ResourceResponse(IContentTypeGetter contentTypeGetter, UnityWebRequest request, string errorFormat = null) :
                this(null, null, null, request.result == UnityWebRequest.Result.Success && string.IsNullOrEmpty(errorFormat), string.IsNullOrEmpty(errorFormat) ? request.error : string.Format(errorFormat, request.error))
            {
                // The header value is preferred. Otherwise the type is inferred from the URI
                // path's extension.
                m_Type = request.GetResponseHeader("Content-Type") ?? contentTypeGetter.GetContentType(request.uri.LocalPath);

                // Only one of m_Data and m_Text is filled, so asking a binary response for its
                // string, or a text response for its bytes, yields null.
                if (!contentTypeGetter.IsAscii(m_Type))
                    m_Data = request.downloadHandler.data;
                else
                    m_Text = request.downloadHandler.text;
            }

            /// <summary>
            /// Builds a response directly from prepared values, which lets a custom RequestDelegate
            /// return results without a UnityWebRequest.
            /// </summary>
            public ResourceResponse(byte[] data, string text, string type, bool isSuccess, string error)
            {
                m_Type = type;
                m_Data = data;
                m_Text = text;
                IsSuccessStatusCode = isSuccess;
                Error = error;
            }
            /// <summary>
            /// Nothing is held that needs releasing, since the content was already copied out.
            /// </summary>
            void IDisposable.Dispose() {}

            /// <summary>
            /// Settable by callers. It is not assigned anywhere in this class.
            /// </summary>
            public ulong PayloadSize { get; set; }

            public string Error { get; }

            public bool IsSuccessStatusCode { get; }

            Task<byte[]> IResourceResponse.GetContentAsByteAsync() => Task.FromResult(m_Data);

            Task<string> IResourceResponse.GetContentAsStringAsync() => Task.FromResult(m_Text);

            public string GetContentType() => m_Type;
        }

        /// <summary>
        /// The transport can be swapped through this delegate. The constructor without a delegate
        /// uses DefaultRequest.
        /// </summary>
        public delegate Task<ResourceResponse> RequestDelegate(Uri uri, IContentTypeGetter contentTypeGetter, ResourceRequestOptions options, CancellationToken cancellationToken);

        readonly IContentTypeGetter m_ContentTypeGetter;
        readonly RequestDelegate m_Request;
        private static readonly ProfilerPayloadMarker k_MarkerPayload = new ProfilerPayloadMarker("UnityWebRequestProvider", ProfilerCounter.Downloads, ProfilerCounter.PayloadSizeCounter);

        public UnityWebRequestProvider(IContentTypeGetter contentTypeGetter) :
            this(contentTypeGetter, DefaultRequest) {}

        public UnityWebRequestProvider(IContentTypeGetter contentTypeGetter, RequestDelegate request)
        {
            m_ContentTypeGetter = contentTypeGetter;
            m_Request = request;
        }

        static async Task<ResourceResponse> DefaultRequest(Uri uri, IContentTypeGetter contentTypeGetter, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            using var webRequest = UnityWebRequest.Get(uri);
            // Default options (Offset 0, Length 0) fail the Length check, so no Range header is
            // sent.
            bool isRange = options.Offset >= 0 && options.Length > 0;
            if (isRange)
                webRequest.SetRequestHeader("Range", $"bytes={options.Offset}-{options.Offset + options.Length - 1}");

            var op = webRequest.SendWebRequest();
            // The method yields once per pass until Unity finishes the request.
            while (!op.isDone)
                await Task.Yield();

            string acceptRanges = webRequest.GetResponseHeader("Accept-Ranges");
            // A range passes only when Accept-Ranges lists bytes and exactly the requested count
            // arrived. For example, Offset 100 with Length 50 needs 50 downloaded bytes.
            bool isSuccess = !isRange || (acceptRanges != null && acceptRanges.Contains("bytes") && webRequest.downloadedBytes == (ulong)options.Length);
            string errorFormat = null;
            // Braces in the URI are doubled, since the messages below are format strings.
            var uriText = uri.ToString().Replace("{", "{{").Replace("}", "}}");
            // A failed range takes priority. Among other failures, only HTTP protocol errors get a
            // format, while connection errors keep the raw request.error.
            if (isRange && !isSuccess)
                errorFormat = $"Failed partial content request for URI [{uriText}]: {{0}}";
            else if (webRequest.result == UnityWebRequest.Result.ProtocolError)
                errorFormat = $"Failed request for URI [{uriText}]: {{0}}";

            // The response reads the body here, before the using declaration disposes the web
            // request at method exit.
            return new ResourceResponse(contentTypeGetter, webRequest, errorFormat);
        }

        public async Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            // default(ResourceRequestOptions) has a zero Length, so this fetches the whole
            // resource.
            return await Request(uri, default(ResourceRequestOptions), cancellationToken);
        }

        public async Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            // The profiling count spans the delegate call, whichever transport it uses.
            using var counter = k_MarkerPayload.AutoCount(uri);
            return await m_Request.Invoke(uri, m_ContentTypeGetter, options, cancellationToken);
        }
    }
}
