// Stand-in for the Cloud SDK's Identity.Runtime library: the composite authenticator and its settings.
// Sign-in is a plain stand-in: login succeeds at once as the service's one local user; requests then carry a
// bearer header naming that user. Organizations, members and user info come from the identity service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.AppLinking.Runtime;
using Unity.Cloud.Common;
using Unity.Cloud.Common.Runtime;

namespace Unity.Cloud.Identity.Runtime
{
    public sealed class CompositeAuthenticatorSettings
    {
        internal IServiceHttpClient ServiceHttpClient { get; }
        internal IServiceHostResolver ServiceHostResolver { get; }

        internal CompositeAuthenticatorSettings(IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            ServiceHttpClient = serviceHttpClient;
            ServiceHostResolver = serviceHostResolver;
        }
    }

    public sealed class CompositeAuthenticatorSettingsBuilder
    {
        readonly IHttpClient m_HttpClient;
        readonly IServiceHostResolver m_ServiceHostResolver;
        readonly IAppIdProvider m_AppIdProvider;

        /// <summary>
        /// The platformSupport argument is ignored here, since this stub has no browser sign-in to
        /// drive.
        /// </summary>
        public CompositeAuthenticatorSettingsBuilder(IHttpClient httpClient, IAuthenticationPlatformSupport platformSupport, IServiceHostResolver serviceHostResolver, IAppIdProvider appIdProvider)
        {
            m_HttpClient = httpClient;
            m_ServiceHostResolver = serviceHostResolver;
            m_AppIdProvider = appIdProvider;
        }

        /// <summary>
        /// Adds nothing and returns the builder unchanged, unlike the SDK, where this adds a
        /// browser-based access-token provider; here Build authorizes every request as the local
        /// user.
        /// </summary>
        public CompositeAuthenticatorSettingsBuilder AddDefaultBrowserAuthenticatedAccessTokenProvider(IAppIdProvider appIdProvider) => this;

        /// <summary>
        /// Likewise adds no PKCE authenticator, and the argument is ignored.
        /// </summary>
        public CompositeAuthenticatorSettingsBuilder AddDefaultPkceAuthenticator(IAppIdProvider appIdProvider) => this;

        public CompositeAuthenticatorSettings Build()
        {
            var client = new ServiceHttpClient(m_HttpClient, LocalUserAuthorizer.Instance, m_AppIdProvider);
            return new CompositeAuthenticatorSettings(client, m_ServiceHostResolver);
        }
    }

    /// <summary>
    /// Signs the local user in and out, and reads their organizations, members and user info.
    /// </summary>
    public sealed class CompositeAuthenticator : ICompositeAuthenticator, IOrganizationRepository
    {
        readonly CompositeAuthenticatorSettings m_Settings;

        public AuthenticationState AuthenticationState { get; private set; } = AuthenticationState.AwaitingInitialization;

        public event Action<AuthenticationState> AuthenticationStateChanged;

        public CompositeAuthenticator(CompositeAuthenticatorSettings settings)
        {
            m_Settings = settings;
        }

        /// <summary>No session is kept between runs, so initialization ends awaiting a login.</summary>
        public Task InitializeAsync()
        {
            SetState(AuthenticationState.AwaitingLogin);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Goes straight to LoggedIn with no browser step or token exchange, unlike the SDK's
        /// login, which waits for the user to sign in.
        /// </summary>
        public Task LoginAsync()
        {
            if (AuthenticationState == AuthenticationState.AwaitingInitialization)
                throw new InvalidOperationException("The authenticator is not initialized.");
            SetState(AuthenticationState.LoggedIn);
            return Task.CompletedTask;
        }

        /// <summary>
        /// clearCache is ignored; both state changes fire at once because no session or token is
        /// kept.
        /// </summary>
        public Task LogoutAsync(bool clearCache)
        {
            SetState(AuthenticationState.AwaitingLogout);
            SetState(AuthenticationState.LoggedOut);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only checks the state and cancels nothing, since LoginAsync here never leaves a login
        /// pending.
        /// </summary>
        public void CancelLogin()
        {
            if (AuthenticationState != AuthenticationState.AwaitingLogin)
                throw new InvalidOperationException("No login is in progress.");
        }

        public Task AddAuthorization(HttpHeaders headers)
        {
            if (AuthenticationState != AuthenticationState.LoggedIn)
                throw new AuthenticationFailedException("The user is not logged in.");
            // Adds the fixed local-user bearer value rather than an access token obtained at
            // sign-in.
            return LocalUserAuthorizer.Instance.AddAuthorization(headers);
        }

        public async Task<IUserInfo> GetUserInfoAsync()
        {
            return await GetAsync<PersonJson>("/identity/v1/users/me", default);
        }

        public async IAsyncEnumerable<IOrganization> ListOrganizationsAsync(Range range, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var page = await GetAsync<OrganizationPage>("/identity/v1/organizations", cancellationToken);
            var (offset, length) = range.GetOffsetAndLength(page.Results.Count);
            foreach (var json in page.Results.Skip(offset).Take(length))
            {
                yield return new Organization(this, json);
            }
        }

        public void Dispose()
        {
            AuthenticationStateChanged = null;
        }

        void SetState(AuthenticationState state)
        {
            AuthenticationState = state;
            AuthenticationStateChanged?.Invoke(state);
        }

        Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        {
            return m_Settings.ServiceHttpClient.GetJsonAsync<T>(m_Settings.ServiceHostResolver.GetResolvedRequestUri(path), cancellationToken: cancellationToken);
        }

        sealed class Organization : IOrganization
        {
            readonly CompositeAuthenticator m_Authenticator;

            public OrganizationId Id { get; }
            public string Name { get; }

            public Organization(CompositeAuthenticator authenticator, OrganizationJson json)
            {
                m_Authenticator = authenticator;
                Id = new OrganizationId(json.Id);
                Name = json.Name;
            }

            public async Task<IMemberInfo> GetMemberAsync(UserId userId)
            {
                return await m_Authenticator.GetAsync<PersonJson>($"/identity/v1/organizations/{Id}/members/{userId}", default);
            }
        }

        class OrganizationPage
        {
            public List<OrganizationJson> Results { get; set; } = new List<OrganizationJson>();
        }

        class OrganizationJson
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        class PersonJson : IUserInfo, IMemberInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public UserId UserId => new UserId(Id);
        }
    }

    /// <summary>
    /// Authorizes requests as the local user.
    /// </summary>
    sealed class LocalUserAuthorizer : IServiceAuthorizer
    {
        public static readonly LocalUserAuthorizer Instance = new LocalUserAuthorizer();

        public Task AddAuthorization(HttpHeaders headers)
        {
            ServiceHeaderUtils.AddAuthorization(headers, "local-user", "Bearer");
            return Task.CompletedTask;
        }
    }
}
