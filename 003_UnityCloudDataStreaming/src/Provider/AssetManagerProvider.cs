/*
 * Builds the asset-manager resource provider on the HTTP provider, giving the base an HTTP client
 * that adds API source headers taken from the executing assembly.
 */
using System.Reflection;
using Unity.Cloud.Common;

namespace Unity.Cloud.DataStreaming.Provider
{
    sealed class AssetManagerProvider : HttpRequestProvider
    {
        public AssetManagerProvider(IContentTypeGetter contentTypeGetter, IServiceHttpClient serviceHttpClient)
            : base(contentTypeGetter, serviceHttpClient.WithApiSourceHeadersFromAssembly(Assembly.GetExecutingAssembly()))
        {
        }
    }
}
