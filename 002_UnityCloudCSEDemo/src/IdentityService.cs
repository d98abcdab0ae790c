/*
 * Tracks the sign-in state of the app and the signed-in user's details. Callers invoke the public
 * trigger delegates, which Awake links to private handlers that drive the platform's composite
 * authenticator. Each state change raises OnAuthenticationStateChangedEvent, and a LoggedIn state
 * also fetches user info and raises OnUserInfoUpdatedEvent. Guest sign-in and guest sign-out skip
 * the authenticator and set the state directly. InitializeAuthenticator must run before Start
 * resumes and before OnDestroy, since both use the authenticator it stores.
 */
using System;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Cloud.Identity;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides authentication and user information services.
    /// </summary>
    public class IdentityService : MonoBehaviour
    {
        public event Action<AuthenticationState> OnAuthenticationStateChangedEvent;
        public event Action<IUserInfo> OnUserInfoUpdatedEvent;

        public IUserInfo UserInfo { get; private set; }
        /// <summary>
        /// The same composite authenticator, used through its IUserInfoProvider interface.
        /// </summary>
        private IUserInfoProvider UserInfoProvider => m_CompositeAuthenticator;

        /// <summary>
        /// Public delegate fields: invoking one runs the handler added in Awake, plus any others
        /// callers have added.
        /// </summary>
        public Action onTriggerLogin;
        public Action onTriggerGuest;
        public Action<bool> onTriggerLogout;
        public Action onTriggerCancelLogin;

        private ICompositeAuthenticator m_CompositeAuthenticator;

        /// <summary>
        /// Initializes the authenticator.
        /// </summary>
        public void InitializeAuthenticator()
        {
            m_CompositeAuthenticator = PlatformServices.CompositeAuthenticator;
            // Every state change reported by the authenticator then goes through
            // OnAuthenticationStateChanged, the same path as the guest handlers.
            m_CompositeAuthenticator.AuthenticationStateChanged += OnAuthenticationStateChanged;
        }

        private void Awake()
        {
            onTriggerLogin += OnTriggerLogin;
            onTriggerGuest += OnTriggerGuest;
            onTriggerLogout += OnTriggerLogout;
            onTriggerCancelLogin += OnTriggerCancelLogin;
        }

        private async void Start()
        {
            await ProjectContext.Instance.InitializationTcs.Task;
            // Reports the state the authenticator already holds, so listeners get a first state
            // without waiting for a change.
            OnAuthenticationStateChanged(m_CompositeAuthenticator.AuthenticationState);
        }

        private void OnDestroy()
        {
            m_CompositeAuthenticator.AuthenticationStateChanged -= OnAuthenticationStateChanged;
            onTriggerLogin -= OnTriggerLogin;
            onTriggerGuest -= OnTriggerGuest;
            onTriggerLogout -= OnTriggerLogout;
            onTriggerCancelLogin -= OnTriggerCancelLogin;
        }

        private void OnTriggerCancelLogin()
        {
            try
            {
                m_CompositeAuthenticator.CancelLogin();
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    Debug.LogError(ex.Message);
                }

                // Only InvalidOperationException is logged, but every exception is rethrown to the
                // caller.
                throw;
            }
        }

        private async void OnTriggerLogin()
        {
            try
            {
                // Awaited, so a login that fails after its first await is caught and logged here too.
                await m_CompositeAuthenticator.LoginAsync();
            }
            catch (Exception e)
            {
                if (e is InvalidOperationException || e is AuthenticationFailedException)
                {
                    Debug.LogError(e.Message);
                }

                throw;
            }
        }

        private void OnTriggerGuest()
        {
            try
            {
                Debug.Log("Logged in as Service Account");
                // Raises LoggedIn without the authenticator; the user info step then sends null
                // whenever ProjectContext reports a guest.
                OnAuthenticationStateChanged(AuthenticationState.LoggedIn);
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException)
                {
                    Debug.LogError(ex.Message);
                }

                throw;
            }
        }

        private async void OnTriggerLogout(bool clearCache)
        {
            try
            {
                if (ProjectContext.Instance.IsGuest)
                {
                    // A guest never signed in through the authenticator, so only the local state
                    // is reset.
                    OnAuthenticationStateChanged(AuthenticationState.LoggedOut);
                    return;
                }
                await m_CompositeAuthenticator.LogoutAsync(clearCache);
            }
            catch (Exception ex)
            {
                if (ex is InvalidOperationException || ex is AuthenticationFailedException)
                {
                    Debug.LogError(ex.Message);
                }

                throw;
            }
        }

        private async void OnAuthenticationStateChanged(AuthenticationState state)
        {
            // Listeners get LoggedIn before the user info request starts, so they see the state
            // before OnUserInfoUpdatedEvent.
            OnAuthenticationStateChangedEvent?.Invoke(state);
            if (state == AuthenticationState.LoggedIn)
            {
                await UpdateUserInfo();
            }
        }

        private async Task UpdateUserInfo()
        {
            if (ProjectContext.Instance.IsGuest)
            {
                // Guests get null, and the UserInfo property keeps whatever value it held before.
                OnUserInfoUpdatedEvent?.Invoke(null);
                return;
            }

            // UserInfo is set before the event fires, so handlers that read the property see the
            // new value.
            UserInfo = await UserInfoProvider.GetUserInfoAsync();
            OnUserInfoUpdatedEvent?.Invoke(UserInfo);
        }
    }
}
