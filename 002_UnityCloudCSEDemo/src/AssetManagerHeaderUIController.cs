/*
 * Drives the demo's header bar. It binds the header's buttons and labels from a UIDocument, then
 * keeps them in step with services taken from ProjectContext.Instance. Layout events set the
 * layout name and Save/Save As visibility, identity events set the status label and which sign-in
 * buttons show, and scene events switch between the Left and Right button groups. Awake runs
 * InitializeUI before subscribing because every handler writes to the elements it stores. Login
 * and Guest presses set ProjectContext.Instance.IsGuest first, then wait for project
 * initialization before firing the identity service's trigger delegates.
 */
using Unity.AppUI.UI;
using Unity.Cloud.Identity;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controls the header button and auth state ui elements, dependent upon the current <see cref="AuthenticationState"/> and whether we are in <see cref="SceneType.Main"/> or <see cref="SceneType.Streaming"/>
    /// </summary>
    public class AssetManagerHeaderUIController : MonoBehaviour
    {
        /// <summary>
        /// Names of elements looked up in the header's visual tree. Each must match a name in the
        /// UI document, or the query in InitializeUI finds no element for it.
        /// </summary>
        const string k_LoginButtonName = "LoginButton";
        const string k_GuestButtonName = "GuestButton";
        const string k_LogoutButtonName = "LogoutButton";
        const string k_SaveAsButtonName = "SaveAsButton";
        const string k_SaveButtonName = "SaveButton";
        const string k_LocaleButtonName = "LocaleButton";
        const string k_SetDefaultCameraButtonName = "SetDefaultCameraButton";
        const string k_IdentityStatusLabelName = "IdentityStatusLabel";
        const string k_AssetManagerButtonName = "AssetManagerButton";
        const string k_LayoutNameLabel = "LayoutNameLabel";
        const string k_LeftParentName = "Left";
        const string k_RightParentName = "Right";
        /// <summary>
        /// These two are keys passed to LocaleService.GetString, not element names.
        /// </summary>
        const string k_RenameTextName = "RenameText";
        const string k_RemovingWhileLoadingName = "RemovingWhileLoading";

        [Tooltip("UI Document used to draw the Header UI Visual Elements.")]
        [SerializeField]
        UIDocument headerUI;

        /// <summary>
        /// Its ToggleAssetManagerPanel is wired to the Asset Manager button, so this must be
        /// assigned before Awake runs.
        /// </summary>
        [Tooltip("Component that controls the Asset Manager window.")]
        [SerializeField]
        AssetManagerUIController assetManagerUIController;
        /// <summary>
        /// Copied from ProjectContext.Instance in Awake. OnDestroy unsubscribes through these same
        /// references.
        /// </summary>
        IdentityService m_IdentityService;
        AppStateService m_AppStateService;
        LayoutService m_LayoutService;
        LocaleService m_LocaleService;

        ActionButton m_LoginButton;
        ActionButton m_GuestButton;
        ActionButton m_LogoutButton;
        ActionButton m_AssetManagerButton;
        ActionButton m_SaveButton;
        ActionButton m_SaveAsButton;
        ActionButton m_SetDefaultCameraButton;
        ActionButton m_LocaleButton;
        Text m_LayoutNameLabel;
        Text m_IdentityStatusLabel;
        VisualElement m_LeftParent;
        VisualElement m_RightParent;

        /// <summary>
        /// Declared async void so the method returns at the await and finishes once
        /// InitializationTcs completes.
        /// </summary>
        async void Awake()
        {
            m_LayoutService = ProjectContext.Instance.LayoutService;
            m_IdentityService = ProjectContext.Instance.IdentityService;
            m_AppStateService = ProjectContext.Instance.AppStateService;

            InitializeUI();
            // Sets the starting state by hand before subscribing. Until the identity service
            // reports a real state, the label reads Awaiting Initialization and all three sign-in
            // buttons show.
            OnOnAuthenticationStateChanged(AuthenticationState.AwaitingInitialization);
            m_LayoutService.OnLayoutChange += OnLayoutChanged;
            m_IdentityService.OnAuthenticationStateChangedEvent += OnOnAuthenticationStateChanged;
            m_IdentityService.OnUserInfoUpdatedEvent += OnOnUserInfoUpdated;
            m_AppStateService.onMainSceneLoad += OnMainSceneLoaded;
            m_AppStateService.onStreamingSceneLoad += OnStreamingSceneLoaded;

            // After project initialization the header is reset to the main-scene grouping, with
            // Left shown and Right hidden.
            await ProjectContext.Instance.InitializationTcs.Task;
            OnMainSceneLoaded();
        }

        void InitializeUI()
        {
            var root = headerUI.rootVisualElement;
            // Each button is bound by element name to its press handler. The Set Default Camera
            // handler is taken from m_LayoutService, so the services must be assigned before this
            // runs.
            ActionButtonExtensions.Initialize(ref m_AssetManagerButton, root, k_AssetManagerButtonName, assetManagerUIController.ToggleAssetManagerPanel);
            ActionButtonExtensions.Initialize(ref m_SetDefaultCameraButton, root, k_SetDefaultCameraButtonName, m_LayoutService.SetLayoutDefaultCamera);
            ActionButtonExtensions.Initialize(ref m_SaveAsButton, root, k_SaveAsButtonName, OnSaveAsButtonPressed);
            ActionButtonExtensions.Initialize(ref m_SaveButton, root, k_SaveButtonName, OnSaveButtonPressedAsync);
            ActionButtonExtensions.Initialize(ref m_LoginButton, root, k_LoginButtonName, OnLoginButtonPressed);
            ActionButtonExtensions.Initialize(ref m_GuestButton, root, k_GuestButtonName, OnGuestButtonPressed);
            ActionButtonExtensions.Initialize(ref m_LogoutButton, root, k_LogoutButtonName, OnLogoutButtonPressed);
            ActionButtonExtensions.Initialize(ref m_LocaleButton, root, k_LocaleButtonName, OnLocaleButtonPressed);

            var locale = ProjectContext.Instance.LocaleService.CurrentLocale;
            // The label names the current language: "en" gives English, and any other locale gives
            // 日本語.
            m_LocaleButton.label = locale == "en" ? "English" : "日本語";

            m_LeftParent = root.Q<VisualElement>(k_LeftParentName);
            // The header starts with the Left group shown and the Right group hidden, matching the
            // main scene.
            m_LeftParent.style.display = DisplayStyle.Flex;

            m_RightParent = root.Q<VisualElement>(k_RightParentName);
            m_RightParent.style.display = DisplayStyle.None;

            m_IdentityStatusLabel = root.Q<Text>(k_IdentityStatusLabelName);
            m_LayoutNameLabel = root.Q<Text>(k_LayoutNameLabel);
        }

        void OnDestroy()
        {
            // Removes the login and logout click handlers and each service subscription made in
            // Awake, so the services stop calling this component once it is destroyed.
            m_LoginButton.clicked -= OnLoginButtonPressed;
            m_LogoutButton.clicked -= OnLogoutButtonPressed;

            m_IdentityService.OnAuthenticationStateChangedEvent -= OnOnAuthenticationStateChanged;
            m_IdentityService.OnUserInfoUpdatedEvent -= OnOnUserInfoUpdated;
            m_LayoutService.OnLayoutChange -= OnLayoutChanged;
            m_AppStateService.onMainSceneLoad -= OnMainSceneLoaded;
            m_AppStateService.onStreamingSceneLoad -= OnStreamingSceneLoaded;
        }

        void OnMainSceneLoaded()
        {
            m_LeftParent.style.display = DisplayStyle.Flex;
            m_RightParent.style.display = DisplayStyle.None;
        }

        void OnBackButtonPressed()
        {
            // Please wait for it to finish things before ending the scene.
            if (ProgressManager.IsBusy)
            {
                // Shows a localized notice while ProgressManager reports work in progress. When it
                // is idle, nothing happens.
                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString(k_RemovingWhileLoadingName));
            }
        }

        void OnStreamingSceneLoaded()
        {
            // The streaming scene swaps the groups: Left is hidden and Right is shown.
            m_LeftParent.style.display = DisplayStyle.None;
            m_RightParent.style.display = DisplayStyle.Flex;

            // Render the header UI buttons for save functionality if user is a guest
            if (ProjectContext.Instance.IsGuest)
            {
                // For guests, Save, Save As and Set Default Camera are forced visible. For
                // signed-in users these buttons keep whatever display OnLayoutChanged or the UI
                // document last gave them.
                m_SaveButton.style.display = DisplayStyle.Flex;
                m_SaveAsButton.style.display = DisplayStyle.Flex;
                m_SetDefaultCameraButton.style.display = DisplayStyle.Flex;
            }
        }

        void OnLocaleButtonPressed()
        {
            // Since we have a toggle button, we are going to invert the current Locale chosen.
            var currentLocale = ProjectContext.Instance.LocaleService.CurrentLocale;
            // Both the new locale and the label come from the value read before the switch. For
            // example, "en" becomes "ja" with the label 日本語, and any other value becomes "en" with
            // the label English.
            ProjectContext.Instance.LocaleService.SetLocale(currentLocale == "en" ? "ja" : "en");
            m_LocaleButton.label = currentLocale == "en" ? "日本語" : "English";
        }

        /// <summary>
        /// A layout that carries an Asset shows Save and Save As. A layout without one shows only
        /// Save As, which creates its Asset.
        /// </summary>
        void OnLayoutChanged(Layout layout)
        {
            m_LayoutNameLabel.text = layout.Name;

            if (layout.Asset != null)
            {
                m_SaveButton.style.display = DisplayStyle.Flex;
                m_SaveAsButton.style.display = DisplayStyle.Flex;
            }
            else
            {
                m_SaveButton.style.display = DisplayStyle.None;
                m_SaveAsButton.style.display = DisplayStyle.Flex;
            }
        }

        // Register the call-back for user info name and email.
        void OnOnUserInfoUpdated(Unity.Cloud.Identity.IUserInfo info)
        {
            // Guest mode takes priority, so the label reads Guest Mode whatever info holds. A null
            // info leaves the previous label text in place.
            if (ProjectContext.Instance.IsGuest)
            {
                m_IdentityStatusLabel.text = $"Guest Mode";
                return;
            }

            if (info is not null)
            {
                m_IdentityStatusLabel.text = $"{info.Name} ({info.Email})";
            }
        }

        // Set the usage and interaction with the header UI buttons depending on the AuthenticationState
        void OnOnAuthenticationStateChanged(AuthenticationState state)
        {
            // In every state except LoggedIn and LoggedOut, all three buttons are shown. LoggedIn
            // shows only Logout, and LoggedOut hides only Logout. States not listed in the switch
            // leave the UI unchanged.
            switch (state)
            {
                case AuthenticationState.LoggedOut:
                    m_IdentityStatusLabel.text = $"Logged Out";
                    m_LoginButton.style.display = DisplayStyle.Flex;
                    m_LogoutButton.style.display = DisplayStyle.None;
                    m_GuestButton.style.display = DisplayStyle.Flex;
                    break;
                case AuthenticationState.AwaitingLogin:
                    m_IdentityStatusLabel.text = $"Awaiting Login";
                    m_LoginButton.style.display = DisplayStyle.Flex;
                    m_LogoutButton.style.display = DisplayStyle.Flex;
                    m_GuestButton.style.display = DisplayStyle.Flex;
                    break;
                case AuthenticationState.AwaitingLogout:
                    m_IdentityStatusLabel.text = $"Awaiting Logout";
                    m_LoginButton.style.display = DisplayStyle.Flex;
                    m_LogoutButton.style.display = DisplayStyle.Flex;
                    m_GuestButton.style.display = DisplayStyle.Flex;
                    break;
                case AuthenticationState.LoggedIn:
                    m_IdentityStatusLabel.text = $"Logged In";
                    m_LoginButton.style.display = DisplayStyle.None;
                    m_LogoutButton.style.display = DisplayStyle.Flex;
                    m_GuestButton.style.display = DisplayStyle.None;
                    break;
                case AuthenticationState.AwaitingInitialization:
                    m_IdentityStatusLabel.text = $"Awaiting Initialization";
                    m_LoginButton.style.display = DisplayStyle.Flex;
                    m_LogoutButton.style.display = DisplayStyle.Flex;
                    m_GuestButton.style.display = DisplayStyle.Flex;
                    break;
            }
        }

        void OnSaveAsButtonPressed()
        {
            // While ProgressManager reports work in progress, a localized BusyText notice is shown
            // instead of the dialog, so no save starts during another operation.
            if (ProgressManager.IsBusy)
            {
                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString("BusyText"));
                return;
            }

            // The text-input dialog is prefilled with the current layout's name, and the entered
            // text is handed to SaveLayoutAsAsync. m_LayoutService.Current must be non-null here.
            Dialog.DisplayTextInput(ProjectContext.Instance.LocaleService.GetString(k_RenameTextName), m_LayoutService.Current.Name, m_LayoutService.SaveLayoutAsAsync);
        }

        async void OnSaveButtonPressedAsync()
        {
            // Same busy check as Save As, done before the button is disabled.
            if (ProgressManager.IsBusy)
            {
                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString("BusyText"));
                return;
            }

            // The button is disabled for the duration of the save so it cannot be pressed again
            // while the save runs, and enabled again even if SaveLayout throws.
            m_SaveButton.SetEnabled(false);
            try
            {
                await m_LayoutService.SaveLayout();
            }
            finally
            {
                m_SaveButton.SetEnabled(true);
            }
        }

        async void OnLoginButtonPressed()
        {
            // IsGuest is set before the wait so that OnOnUserInfoUpdated and
            // OnStreamingSceneLoaded see the chosen mode. If initialization has not finished, the
            // trigger fires only once InitializationTcs completes, and the ?. call skips it when
            // no handler is set.
            ProjectContext.Instance.IsGuest = false;
            await ProjectContext.Instance.InitializationTcs.Task;
            m_IdentityService.onTriggerLogin?.Invoke();
        }

        async void OnGuestButtonPressed()
        {
            // Mirrors OnLoginButtonPressed but sets IsGuest to true and fires the guest trigger.
            ProjectContext.Instance.IsGuest = true;
            await ProjectContext.Instance.InitializationTcs.Task;
            m_IdentityService.onTriggerGuest?.Invoke();
        }

        void OnLogoutButtonPressed()
        {
            // Unlike login and guest, logout fires at once without waiting on initialization and
            // leaves IsGuest unchanged.
            m_IdentityService.onTriggerLogout?.Invoke(true);
        }
    }
}
