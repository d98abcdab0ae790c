// Stand-in for the Cloud SDK's Identity library: authentication state, organizations, members and user info.
// Sign-in is a plain stand-in: login succeeds at once as the service's one local user.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.Identity
{
    public enum AuthenticationState
    {
        AwaitingInitialization,
        AwaitingLogin,
        LoggedIn,
        AwaitingLogout,
        LoggedOut,
    }

    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }

    public interface IUserInfo
    {
        UserId UserId { get; }
        string Name { get; }
        string Email { get; }
    }

    public interface IUserInfoProvider
    {
        Task<IUserInfo> GetUserInfoAsync();
    }

    public interface IMemberInfo
    {
        UserId UserId { get; }
        string Name { get; }
        string Email { get; }
    }

    public interface IMemberInfoProvider
    {
        Task<IMemberInfo> GetMemberAsync(UserId userId);
    }

    /// <summary>
    /// Empty in this stub, unlike the SDK's interface, which declares members.
    /// </summary>
    public interface IRoleProvider
    {
    }

    /// <summary>
    /// Empty here as well, while the SDK's interface declares members.
    /// </summary>
    public interface ICloudStorageInfoProvider
    {
    }

    public interface IOrganization : IMemberInfoProvider
    {
        OrganizationId Id { get; }
        string Name { get; }
    }

    public interface IOrganizationRepository
    {
        IAsyncEnumerable<IOrganization> ListOrganizationsAsync(Range range, CancellationToken cancellationToken);
    }

    public interface ICompositeAuthenticator : IUserInfoProvider, IServiceAuthorizer, IDisposable
    {
        AuthenticationState AuthenticationState { get; }
        event Action<AuthenticationState> AuthenticationStateChanged;
        Task InitializeAsync();
        Task LoginAsync();
        Task LogoutAsync(bool clearCache);
        void CancelLogin();
    }
}
