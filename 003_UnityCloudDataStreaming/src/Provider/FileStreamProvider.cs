/*
 * Serves resource requests from the local file system by reading either a byte range or the whole
 * file into memory, then wrapping the bytes in an in-memory response. The file is opened read-only
 * with read sharing, and the content type comes from the injected getter keyed on the path. A
 * short read does not throw; it is reported through the response's success flag and error text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Provider
{
    class FileStreamProvider : IResourceProvider
    {
        public FileStreamProvider(IContentTypeGetter contentTypeGetter)
        {
            m_ContentTypeGetter = contentTypeGetter;
        }

        public async Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            // Default options have Offset 0 and Length 0, which fail the range test below, so the
            // whole file is read.
            return await Request(uri, new ResourceRequestOptions(), cancellationToken);
        }

        public async Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            var offset = options.Offset;
            var length = options.Length;
            var path = uri.LocalPath;

            // The using declaration keeps the counter alive until the method returns, so it spans
            // the open and the read.
            using var counter = k_MarkerPayload.AutoCount(uri);

            var error = default(string);
            await using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] bytes;
                int len;
                // A range is read only when offset is non-negative and length is positive. For
                // example, offset 100 and length 50 allocates 50 bytes, seeks to byte 100 and
                // reads once. Any other pair, including length 0, reads the whole file and ignores
                // the offset.
                if (offset >= 0 && length > 0)
                {
                    bytes = new byte[length];
                    fs.Seek(offset, SeekOrigin.Begin);
                    len = await fs.ReadAsync(bytes, 0, (int)length, cancellationToken);
                }
                else
                {
                    length = fs.Length;
                    bytes = new byte[length];
                    len = await fs.ReadAsync(bytes, cancellationToken);
                }
                // A shortfall from the single read becomes an error rather than a retry. Reading
                // 50 bytes at offset 100 of a 120-byte file returns 20, and the buffer keeps its
                // 50-byte size with trailing zeros.
                if (length != len)
                {
                    error = string.Format("Unable to load all {0} bytes from {1} at offset {2}.", length, path, offset);
                }
                return new ResourceResponse(bytes, m_ContentTypeGetter.GetContentType(path), string.IsNullOrEmpty(error), error);
            }
        }

        static readonly ProfilerPayloadMarker k_MarkerPayload = new("FileStreamProvider", ProfilerCounter.Downloads, ProfilerCounter.PayloadSizeCounter);

        /// <summary>
        /// Holds bytes that have already been read, so the content getters complete synchronously
        /// and Dispose has nothing to release.
        /// </summary>
        sealed class ResourceResponse : IResourceResponse
        {
            public ResourceResponse(byte[] data, string type, bool isSuccess, string error)
            {
                m_Type = type;
                m_Data = data;
                IsSuccessStatusCode = isSuccess;
                Error = error;
            }

            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Reports the buffer size, which for a range read is the requested length rather than
            /// the number of bytes read.
            /// </summary>
            public ulong PayloadSize => (ulong)m_Data.Length;

            public string Error { get; }

            public bool IsSuccessStatusCode { get; }

            Task<byte[]> IResourceResponse.GetContentAsByteAsync()
            {
                return Task.FromResult(m_Data);
            }

            Task<string> IResourceResponse.GetContentAsStringAsync()
            {
                return Task.FromResult(Encoding.UTF8.GetString(m_Data));
            }

            public string GetContentType()
            {
                return m_Type;
            }

            readonly string m_Type;
            readonly byte[] m_Data;
        }

        readonly IContentTypeGetter m_ContentTypeGetter;
    }
}
