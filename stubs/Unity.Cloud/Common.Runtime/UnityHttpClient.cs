// Stand-in for the Cloud SDK's Common.Runtime library: the HTTP client and the service host resolver of the player.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.Common.Runtime
{
    /// <summary>
    /// Sends requests over real HTTP and reports the download as done once the response is read.
    /// </summary>
    public class UnityHttpClient : IHttpClient
    {
        static readonly HttpClient k_HttpClient = new HttpClient();

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
        {
            var response = await k_HttpClient.SendAsync(request, completionOption, cancellationToken);
            progress?.Report(new HttpProgress(1, 1));
            return response;
        }
    }

    /// <summary>
    /// Creates the resolver of the player: every service path resolves on the host named by the
    /// <c>UNITY_CLOUD_SERVICES_URL</c> environment variable (default http://127.0.0.1:5080).
    /// </summary>
    public static class UnityRuntimeServiceHostResolverFactory
    {
        public const string ServicesUrlVariable = "UNITY_CLOUD_SERVICES_URL";
        public const string DefaultServicesUrl = "http://127.0.0.1:5080";

        public static IServiceHostResolver Create()
        {
            return new ServiceHostResolver(Environment.GetEnvironmentVariable(ServicesUrlVariable) ?? DefaultServicesUrl);
        }

        sealed class ServiceHostResolver : IServiceHostResolver
        {
            readonly Uri m_Host;

            public ServiceHostResolver(string host)
            {
                m_Host = new Uri(host);
            }

            public string GetResolvedRequestUri(string path) => new Uri(m_Host, path).AbsoluteUri;
        }
    }
}
