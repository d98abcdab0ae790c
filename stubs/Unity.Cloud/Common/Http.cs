// Stand-in for the Cloud SDK's Common library: HTTP client abstractions, the service client and its JSON helpers.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.Common
{
    /// <summary>
    /// Progress of one HTTP exchange; a null value means the size is unknown.
    /// </summary>
    public readonly struct HttpProgress
    {
        public float? UploadProgress { get; }
        public float? DownloadProgress { get; }

        public HttpProgress(float? uploadProgress, float? downloadProgress)
        {
            UploadProgress = uploadProgress;
            DownloadProgress = downloadProgress;
        }
    }

    /// <summary>
    /// Sends HTTP requests.
    /// </summary>
    public interface IHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Options of one request sent through an <see cref="IServiceHttpClient"/>.
    /// </summary>
    public struct ServiceHttpClientOptions
    {
        /// <summary>
        /// When set, no authorization header is added.
        /// </summary>
        public bool SkipAuthorization { get; set; }
    }

    /// <summary>
    /// Sends HTTP requests to the cloud services, adding their headers.
    /// </summary>
    public interface IServiceHttpClient : IHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, ServiceHttpClientOptions options, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Adds an authorization header to a request.
    /// </summary>
    public interface IServiceAuthorizer
    {
        Task AddAuthorization(HttpHeaders headers);
    }

    public readonly struct AppId
    {
        readonly string m_Value;
        public AppId(string value) { m_Value = value; }
        public override string ToString() => m_Value ?? string.Empty;
    }

    /// <summary>
    /// Gives the id of the app sending requests.
    /// </summary>
    public interface IAppIdProvider
    {
        AppId GetAppId();
    }

    /// <summary>
    /// Sets the authorization header of a request.
    /// </summary>
    public static class ServiceHeaderUtils
    {
        public static void AddAuthorization(HttpHeaders headers, string value, string scheme)
        {
            headers.Remove("Authorization");
            headers.TryAddWithoutValidation("Authorization", $"{scheme} {value}");
        }
    }

    /// <summary>
    /// Resolves a service path to a full URI on the service host.
    /// </summary>
    public interface IServiceHostResolver
    {
        string GetResolvedRequestUri(string path);
    }

    /// <summary>
    /// The service client: adds the authorization of its authorizer and the extra headers given to it, then sends
    /// through the wrapped <see cref="IHttpClient"/>.
    /// </summary>
    public class ServiceHttpClient : IServiceHttpClient
    {
        readonly IHttpClient m_HttpClient;
        readonly IServiceAuthorizer m_ServiceAuthorizer;
        readonly (string Name, string Value)[] m_Headers;

        public ServiceHttpClient(IHttpClient httpClient, IServiceAuthorizer serviceAuthorizer, IAppIdProvider appIdProvider)
            : this(httpClient, serviceAuthorizer, appIdProvider == null ? Array.Empty<(string, string)>() : new[] { ("X-Unity-Cloud-App-Id", appIdProvider.GetAppId().ToString()) })
        {
        }

        ServiceHttpClient(IHttpClient httpClient, IServiceAuthorizer serviceAuthorizer, (string, string)[] headers)
        {
            m_HttpClient = httpClient;
            m_ServiceAuthorizer = serviceAuthorizer;
            m_Headers = headers;
        }

        internal ServiceHttpClient WithHeaders(params (string, string)[] headers)
        {
            var all = new (string, string)[m_Headers.Length + headers.Length];
            m_Headers.CopyTo(all, 0);
            headers.CopyTo(all, m_Headers.Length);
            return new ServiceHttpClient(m_HttpClient, m_ServiceAuthorizer, all);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
        {
            return SendAsync(request, default, completionOption, progress, cancellationToken);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, ServiceHttpClientOptions options, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
        {
            foreach (var (name, value) in m_Headers)
                request.Headers.TryAddWithoutValidation(name, value);
            if (!options.SkipAuthorization && m_ServiceAuthorizer != null)
                await m_ServiceAuthorizer.AddAuthorization(request.Headers);
            return await m_HttpClient.SendAsync(request, completionOption, progress, cancellationToken);
        }
    }

    /// <summary>
    /// Calls on HTTP clients: sending, JSON requests and API source headers.
    /// </summary>
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> SendAsync(this IHttpClient client, HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return client.SendAsync(request, HttpCompletionOption.ResponseContentRead, null, cancellationToken);
        }

        /// <summary>
        /// Returns a client whose requests carry the name and version of the calling assembly.
        /// </summary>
        public static IServiceHttpClient WithApiSourceHeadersFromAssembly(this IServiceHttpClient client, Assembly assembly)
        {
            var name = assembly.GetName();
            var headers = new[] { ("X-Unity-Cloud-Api-Source-Name", name.Name), ("X-Unity-Cloud-Api-Source-Version", name.Version?.ToString()) };
            return client is ServiceHttpClient serviceHttpClient ? serviceHttpClient.WithHeaders(headers) : client;
        }

        public static Task<T> GetJsonAsync<T>(this IServiceHttpClient client, string url, ServiceHttpClientOptions options = default, CancellationToken cancellationToken = default)
        {
            return SendJsonAsync<T>(client, new HttpRequestMessage(HttpMethod.Get, url), options, cancellationToken);
        }

        public static Task<T> PostJsonAsync<T>(this IServiceHttpClient client, string url, object body, ServiceHttpClientOptions options = default, CancellationToken cancellationToken = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = ToJsonContent(body) };
            return SendJsonAsync<T>(client, request, options, cancellationToken);
        }

        internal static HttpContent ToJsonContent(object body) => new StringContent(JsonSerialization.Serialize(body), Encoding.UTF8, "application/json");

        /// <summary>
        /// Sends a request and reads its JSON answer; a failed status throws (<see cref="ServiceException.ThrowIfFailedAsync"/>).
        /// </summary>
        internal static async Task<T> SendJsonAsync<T>(IServiceHttpClient client, HttpRequestMessage request, ServiceHttpClientOptions options, CancellationToken cancellationToken)
        {
            using (request)
            {
                using var response = await client.SendAsync(request, options, HttpCompletionOption.ResponseContentRead, null, cancellationToken);
                await ServiceException.ThrowIfFailedAsync(response);
                return JsonSerialization.Deserialize<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
