using System;
using Unity.Cloud.Assets;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.CSEDemo.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Utilities used to retrieve thumbnail images from the Asset Manager.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Timeout in milliseconds, so 3000 gives the preview URL request three seconds.
        /// </summary>
        const int TimeoutDelay = 3000;

        /// <summary>
        /// Entries are keyed by asset id and width, so one asset can hold several cached sizes.
        /// </summary>
        static readonly Dictionary<string, Texture2D> TextureCache = new();

        /// <summary>
        /// Wraps the UnityWebRequest API to download a file from a given URL.
        /// </summary>
        /// <param name="url">URL where a file can be downloaded from.</param>
        /// <returns>The data in bytes of the file downloaded from the provided URL.</returns>
        public static async Task<byte[]> DownloadFile(string url)
        {
            // The using declaration disposes the request when the method returns, after the data
            // has been read.
            using var webRequest = UnityWebRequest.Get(url);
            await webRequest.SendWebRequest();
            if (webRequest.result == UnityWebRequest.Result.ConnectionError ||
                webRequest.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError(webRequest.error);
                // On failure an empty array is returned instead of throwing, so callers must check
                // its length.
                return Array.Empty<byte>();
            }

            return webRequest.downloadHandler.data;
        }

        /// <summary>
        /// Downloads an asset's preview as a Texture2D and caches it.
        /// If the preview already exists on the cache, it will be returned from there.
        /// </summary>
        /// <param name="asset">The asset to download the thumbnail for.</param>
        /// <param name="width">The desired width for the thumbnail.</param>
        /// <returns>The texture for the asset thumbnail.</returns>
        public static async Task<Texture2D> DownloadThumbnail(IAsset asset, int width)
        {
            // Example key: an asset requested at width 128 is stored as "<assetId>_128".
            var key = $"{asset.Descriptor.AssetId}_{width}";

            // The timeout only applies to the preview URL request; the file download afterwards is
            // not cancelled by it.
            var cts = new CancellationTokenSource(TimeoutDelay);

            if (TextureCache.TryGetValue(key, out var cachedTexture))
            {
                return cachedTexture;
            }

            // A timeout surfaces here as a cancellation exception, not as a null result.
            var previewUrl = await asset.GetPreviewUrlAsync(cancellationToken: cts.Token);
            if (previewUrl == null)
            {
                return null;
            }

            var texturePreviewData = await DownloadFile(previewUrl.ToString());
            // A failed download is not cached, so the next call retries it; no texture is made
            // for it.
            if (texturePreviewData.Length == 0)
            {
                return null;
            }

            var previewTexture = new Texture2D(width, width);
            previewTexture.LoadImage(texturePreviewData);

            // Save the downloaded thumbnail texture into the cache.
            TextureCache[key] = previewTexture;

            return previewTexture;
        }

        /// <summary>
        /// Removes an asset's thumbnail texture from the texture cache if the texture exists in the cache.
        /// </summary>
        /// <param name="asset">The asset that's being deleted.</param>
        public static void RemoveThumbnailCache(IAsset asset)
        {
            // Matching uses Contains, so a key holding this id as a substring of a longer id would
            // also be removed.
            var keysForAsset = TextureCache.Keys.Where(key => key.Contains(asset.Descriptor.AssetId.ToString())).ToArray();
            foreach (var keyForAssetPreview in keysForAsset)
            {
                TextureCache.Remove(keyForAssetPreview);
            }
        }
    }
}
