using System.Threading.Tasks;
using Unity.Cloud.Assets;
using Unity.Cloud.AppLinking.Runtime;
using Unity.Cloud.Common;
using Unity.Cloud.Common.Runtime;
using Unity.Cloud.CSEDemo.Configuration;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.Identity;
using Unity.Cloud.Identity.Runtime;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides access to platform services necessary for various cloud platform services.
    /// </summary>
    public static class PlatformServices
    {
        static CompositeAuthenticator _compositeAuthenticator;

        /// <summary>
        /// Initialize all services.
        /// </summary>
        /// <param name="serviceAccountCredentials">Credentials to use when signing in as a service account.</param>
        public static void Create(ServiceAccountCredentials serviceAccountCredentials)
        {
            // Create builds every service from scratch, so calling it again replaces the clients
            // and repositories without disposing the previous authenticator.
            HttpClient = new UnityHttpClient();

            var unityCloudPlayerSettings = UnityCloudPlayerSettings.Instance;
            // The host resolver is created before the authenticator and both repositories because
            // each of them is constructed with it.
            ServiceHostResolver = UnityRuntimeServiceHostResolverFactory.Create();

            // All four platform-support arguments are passed as null here.
            var authenticationPlatformSupport = PlatformSupportFactory.GetAuthenticationPlatformSupport(
                null, null, null, null);

            // authenticator
            var compositeAuthenticatorBuilder = new CompositeAuthenticatorSettingsBuilder(
                HttpClient,
                authenticationPlatformSupport,
                ServiceHostResolver,
                unityCloudPlayerSettings) // you can provide your own IAppIdProvider
                .AddDefaultBrowserAuthenticatedAccessTokenProvider(unityCloudPlayerSettings)
                .AddDefaultPkceAuthenticator(unityCloudPlayerSettings);
            // The built authenticator is stored in a field so InitializeAsync and Shutdown reach
            // the same instance, and both CompositeAuthenticator and OrganizationRepository expose
            // it.
            _compositeAuthenticator = new CompositeAuthenticator(compositeAuthenticatorBuilder.Build());

            // IServiceHttpClient for asset management operations.
            AuthenticatedServiceHttpClient = new ServiceHttpClient(HttpClient, _compositeAuthenticator, unityCloudPlayerSettings);

            // This asset repository instance is tied to the registered authenticator
            AuthenticatedAssetRepository = AssetRepositoryFactory.Create(AuthenticatedServiceHttpClient, ServiceHostResolver);


            // asset service account
            ServiceAccountServiceAuthorizer = new WebGLServiceAccountAuthorizer(serviceAccountCredentials);
            // IServiceHttpClient for data streaming operations.
            ServiceAccountServiceHttpClient = new ServiceHttpClient(HttpClient, ServiceAccountServiceAuthorizer, unityCloudPlayerSettings);
            // This repository authorizes its requests through the service account header,
            // independent of whether an interactive user has signed in.
            ServiceAccountAssetRepository = AssetRepositoryFactory.Create(ServiceAccountServiceHttpClient, ServiceHostResolver);
        }

        /// <summary>
        /// Initializes the composite authenticator.
        /// Note: <see cref="Create"/> must be called before this method.
        /// </summary>
        public static async Task InitializeAsync()
        {
            // Throws a NullReferenceException if Create has not run first, or after Shutdown has
            // cleared the field.
            await _compositeAuthenticator.InitializeAsync();
        }

        /// <summary>
        /// Shutdown all services.
        /// </summary>
        public static void Shutdown()
        {
            // The null-conditional makes Shutdown safe to call before Create or twice in a row.
            _compositeAuthenticator?.Dispose();
            _compositeAuthenticator = null;

            AuthenticatedServiceHttpClient = null;
            AuthenticatedAssetRepository = null;

            ServiceAccountServiceAuthorizer = null;
            ServiceAccountServiceHttpClient = null;
            ServiceAccountAssetRepository = null;

            HttpClient = null;
            ServiceHostResolver = null;
            // Clearing the cached streamer means the next DataStreamer access creates a fresh one.
            m_DataStreamer = null;
        }

        /// <summary>
        /// The authenticator that can be used for signing in an interactive user, or signing in as a service account.
        /// Prefer <see cref="OrganizationRepository"/> over using this interface directly.
        /// </summary>
        public static ICompositeAuthenticator CompositeAuthenticator => _compositeAuthenticator;

        /// <summary>
        /// Repository for signing in as a service account. It can also be used to create an authenticator using any of the methods
        /// listed in the <see cref="CompositeAuthenticatorSettingsBuilder"/>.
        /// </summary>
        public static IOrganizationRepository OrganizationRepository => _compositeAuthenticator;

        /// <summary>
        /// Repository for making asset service account calls.
        /// </summary>
        public static IAssetRepository ServiceAccountAssetRepository { get; private set; }

        /// <summary>
        /// Repository for making authenticated asset calls.
        /// </summary>
        public static IAssetRepository AuthenticatedAssetRepository { get; private set; }

        /// <summary>
        /// Http client implementation.
        /// </summary>
        public static IHttpClient HttpClient { get; private set; }

        /// <summary>
        /// Service account http client for making requests with a service account identity.
        /// </summary>
        public static IServiceHttpClient ServiceAccountServiceHttpClient { get; private set; }

        /// <summary>
        /// Authenticated http client for making requests with an interactive user's identity.
        /// </summary>
        public static IServiceHttpClient AuthenticatedServiceHttpClient { get; private set; }
        
        /// <summary>
        /// Created lazily on first access to DataStreamer rather than in Create.
        /// </summary>
        static IDataStreamer m_DataStreamer;

        /// <summary>
        /// The streaming service.
        /// </summary>
        public static IDataStreamer DataStreamer => m_DataStreamer ??= IDataStreamer.Create();

        /// <summary>
        /// A host resolver, used to resolve uri's hosts into service cluster traversal routes.
        /// </summary>
        public static IServiceHostResolver ServiceHostResolver { get; private set; }

        /// <summary>
        /// Kept private so callers only reach the service account through its http client and
        /// repository.
        /// </summary>
        static IServiceAuthorizer ServiceAccountServiceAuthorizer { get; set; }
    }
}
