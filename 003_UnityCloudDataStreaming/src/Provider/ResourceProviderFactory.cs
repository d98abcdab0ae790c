/*
 * Builds the resource providers, all sharing one ContentTypeGetter that maps paths and MIME types
 * through DataType.
 */
using Unity.Cloud.Common;

namespace Unity.Cloud.DataStreaming.Provider
{
    static class ResourceProviderFactory
    {
        sealed class ContentTypeGetter : IContentTypeGetter
        {
            public string GetContentType(string path)
            {
                // Gives the first MIME type listed for the path's extension, or null when the
                // extension is unknown.
                return Decoding.DataType.GetByFileExtension(path)?.MimeTypes[0];
            }

            public bool IsAscii(string contentType)
            {
                // Decides whether UnityWebRequestProvider reads a body as text or as bytes.
                return Decoding.DataType.AsciiMimeTypes.Contains(contentType);
            }
        }

        static readonly ContentTypeGetter k_ContentTypeGetter = new ContentTypeGetter();

        public static IResourceProvider CreateAssetManagerProvider(IServiceHttpClient client)
        {
            return new AssetManagerProvider(k_ContentTypeGetter, client);
        }

        public static IResourceProvider CreateUnityWebRequestProvider()
        {
            return new UnityWebRequestProvider(k_ContentTypeGetter);
        }

        public static IResourceProvider CreateFileStreamProvider()
        {
            return new FileStreamProvider(k_ContentTypeGetter);
        }

        /// <summary>
        /// Pairs an Asset Manager HTTP provider with a file stream provider behind one
        /// CompositeProvider.
        /// </summary>
        public static IResourceProvider CreateCompositeProvider(IServiceHttpClient client)
        {
            var httpProvider = new AssetManagerProvider(k_ContentTypeGetter, client);
            var fileStreamProvider = new FileStreamProvider(k_ContentTypeGetter);

            return new CompositeProvider(httpProvider, fileStreamProvider);
        }

        /// <summary>
        /// Same pairing, but the web side uses UnityWebRequestProvider and needs no service client.
        /// </summary>
        public static IResourceProvider CreateCompositeProvider()
        {
            var httpProvider = new UnityWebRequestProvider(k_ContentTypeGetter);
            var fileStreamProvider = new FileStreamProvider(k_ContentTypeGetter);

            return new CompositeProvider(httpProvider, fileStreamProvider);
        }
    }
}
