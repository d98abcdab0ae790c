// Stand-in for glTFast's loading hooks: where a glTF's external buffers and images are fetched from.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GLTFast.Loading
{
    /// <summary>Fetches the bytes of a file a glTF refers to.</summary>
    public interface IDownloadProvider
    {
        /// <summary>The bytes at <paramref name="uri"/>; throws when they cannot be fetched.</summary>
        Task<byte[]> RequestAsync(Uri uri, CancellationToken cancellationToken);
    }

    /// <summary>Reads local files directly and fetches anything else over HTTP.</summary>
    public sealed class DefaultDownloadProvider : IDownloadProvider
    {
        static readonly HttpClient k_Client = new HttpClient();

        public async Task<byte[]> RequestAsync(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
            {
                return File.ReadAllBytes(uri.LocalPath);
            }

            using var response = await k_Client.GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
