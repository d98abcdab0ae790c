/*
 * Shows a details panel for whichever asset the asset service reports as selected, and lets the
 * user stream, place, load as a layout, rename or delete that asset. Awake takes the shared
 * services from ProjectContext and looks up the panel's elements right away. It subscribes to
 * asset selection only after project initialization finishes. AssetSelected fills the labels and
 * remembers the asset in m_OpenedAsset, which every button handler then acts on. Closing the panel
 * hides it and raises the service's deselection event but keeps m_OpenedAsset, so dialog callbacks
 * that finish later still act on that asset.
 */
using System;
using System.Threading.Tasks;
using Unity.AppUI.UI;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Identity;
using UnityEngine;
using UnityEngine.UIElements;

// Disabling warning related to missing XML comments.
#pragma warning disable 1591

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controller for Asset information panel.
    /// </summary>
    public class AssetInformationUIController : MonoBehaviour
    {
        /// <summary>
        /// Element names searched for in the UI document; each of the Asset... parents holds a
        /// child named by k_ValueFieldName whose text receives the value.
        /// </summary>
        const string k_AssetInfoPanelRootName = "AssetInfoPanelRoot";
        const string k_AssetInfoPanelCloseButtonName = "CloseButton";
        const string k_StreamButtonName = "StreamButton";
        const string k_AddButtonName = "AddButton";
        const string k_AssetIconName = "Icon";
        const string k_AssetNameParentName = "AssetName";
        const string k_AssetTypeParentName = "AssetType";
        const string k_AssetVersionParentName = "AssetVersion";
        const string k_AssetUpdateParentName = "AssetUpdate";
        const string k_AssetUpdateByParentName = "AssetUpdateBy";
        const string k_AssetCreateParentName = "AssetCreate";
        const string k_AssetCreateyParentName = "AssetCreateBy";
        const string k_MenuElementName = "Menu";
        const string k_LoadLayoutButtonName = "LoadLayoutButton";
        const string k_RenameButtonName = "RenameButton";
        const string k_DeleteButtonName = "DeleteButton";
        const string k_MenuButtonName = "MenuButton";
        const string k_ValueFieldName = "Value";

        /// <summary>
        /// Keys passed to the locale service to get the button labels and dialog texts.
        /// </summary>
        const string k_StreamButtonLocaleKey = "StreamButton";
        const string k_AddButtonLocaleKey = "AddButton";
        const string k_LoadLayoutButtonLocaleKey = "LoadLayoutButton";
        const string k_RenameButtonLocaleKey = "RenameButton";
        const string k_DeleteButtonLocaleKey = "DeleteButton";

        const string k_ConfirmDeleteLocaleKey = "ConfirmDelete";
        const string k_RenameTextLocaleKey = "RenameText";
        const string k_BusyTextLocaleKey = "BusyText";

        [SerializeField]
        [Tooltip("Reference to the UI document containing the root visual element.")]
        UIDocument uiDocument;

        [SerializeField]
        [Tooltip("Reference to the asset manager UI controller.")]
        AssetManagerUIController assetManagerUIController;

        /// <summary>
        /// Filled once by InitializeUIFields from the document's visual tree.
        /// </summary>
        VisualElement m_AssetInfoPanelRoot;
        VisualElement m_Icon;
        VisualElement m_Menu;
        ActionButton m_StreamButton;
        ActionButton m_AddButton;
        ActionButton m_LoadLayoutButton;
        ActionButton m_RenameLayoutButton;
        ActionButton m_DeleteLayoutButton;
        AppUI.UI.Button m_MenuButton;
        AppUI.UI.Button m_CloseButton;
        AppUI.UI.Text m_AssetNameLabel;
        AppUI.UI.Text m_AssetTypeLabel;
        AppUI.UI.Text m_AssetVersionLabel;
        AppUI.UI.Text m_AssetUpdateLabel;
        AppUI.UI.Text m_AssetUpdateByLabel;
        AppUI.UI.Text m_AssetCreateLabel;
        AppUI.UI.Text m_AssetCreateByLabel;
        AssetService m_AssetService;
        AppStateService m_AppStateService;
        LayoutService m_LayoutService;
        LocaleService m_LocaleService;
        /// <summary>
        /// Last asset passed to AssetSelected; closing the panel does not clear it, and it stays
        /// null until the first selection.
        /// </summary>
        IAsset m_OpenedAsset;

        /// <summary>
        /// Element lookups happen before the await, so the panel is hidden from the first frame
        /// even while initialization is still pending.
        /// </summary>
        async void Awake()
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_AssetService = ProjectContext.Instance.AssetService;
            m_AppStateService = ProjectContext.Instance.AppStateService;
            m_LayoutService = ProjectContext.Instance.LayoutService;
            InitializeUIFields();

            await ProjectContext.Instance.InitializationTcs.Task;
            // A panel destroyed meanwhile has already unsubscribed in OnDestroy.
            if (!this)
            {
                return;
            }

            // Subscribing only after initialization means no selection reaches this panel while
            // the services are still starting up.
            m_AssetService.onAssetSelected += AssetSelected;
            // The action buttons stay hidden until AssetSelected has checked what the selected
            // asset supports.
            m_StreamButton.style.display = DisplayStyle.None;
            m_AddButton.style.display = DisplayStyle.None;
            m_LoadLayoutButton.style.display = DisplayStyle.None;
        }

        void OnDestroy()
        {
            // Removing a handler that was never added is a no-op for C# events, so both removals
            // are harmless on any path through Awake.
            m_CloseButton.clicked -= OnCloseButtonPressed;
            m_AssetService.onAssetSelected -= AssetSelected;
        }

        void InitializeUIFields()
        {
            // Q returns the first descendant with that name, or null if there is none, in which
            // case the next line throws.
            m_AssetInfoPanelRoot = uiDocument.rootVisualElement.Q<VisualElement>(k_AssetInfoPanelRootName);
            m_AssetInfoPanelRoot.style.display = DisplayStyle.None;
            m_Menu = m_AssetInfoPanelRoot.Q<VisualElement>(k_MenuElementName);
            m_Menu.style.display = DisplayStyle.None;

            ActionButtonExtensions.Initialize(ref m_StreamButton, m_AssetInfoPanelRoot, k_StreamButtonName, OnStreamButtonPressed);
            ActionButtonExtensions.Initialize(ref m_AddButton, m_AssetInfoPanelRoot, k_AddButtonName, OnAddButtonPressed);
            ActionButtonExtensions.Initialize(ref m_LoadLayoutButton, m_AssetInfoPanelRoot, k_LoadLayoutButtonName, OnLoadLayoutButtonPressed);
            ActionButtonExtensions.Initialize(ref m_RenameLayoutButton, m_AssetInfoPanelRoot, k_RenameButtonName, OnRenameLayoutButtonPressed);
            ActionButtonExtensions.Initialize(ref m_DeleteLayoutButton, m_AssetInfoPanelRoot, k_DeleteButtonName, OnDeleteLayoutButtonPressed);

            m_CloseButton = m_AssetInfoPanelRoot.Q<AppUI.UI.Button>(k_AssetInfoPanelCloseButtonName);
            m_CloseButton.clicked += OnCloseButtonPressed;

            m_MenuButton = m_AssetInfoPanelRoot.Q<AppUI.UI.Button>(k_MenuButtonName);
            // The menu toggles between hidden and shown on each click; closing the panel always
            // resets it to hidden.
            m_MenuButton.clicked += () =>
            {
                m_Menu.style.display = m_Menu.style.display == DisplayStyle.None ? DisplayStyle.Flex : DisplayStyle.None;
            };

            m_Icon = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetIconName);
            m_AssetNameLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetNameParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetTypeLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetTypeParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetVersionLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetVersionParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetUpdateLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetUpdateParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetUpdateByLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetUpdateByParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetCreateLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetCreateParentName).Q<AppUI.UI.Text>(k_ValueFieldName);
            m_AssetCreateByLabel = m_AssetInfoPanelRoot.Q<VisualElement>(k_AssetCreateyParentName).Q<AppUI.UI.Text>(k_ValueFieldName);

            m_StreamButton.label = m_LocaleService.GetString(k_StreamButtonLocaleKey);
            m_AddButton.label = m_LocaleService.GetString(k_AddButtonLocaleKey);
            m_LoadLayoutButton.label = m_LocaleService.GetString(k_LoadLayoutButtonLocaleKey);
            m_RenameLayoutButton.label = m_LocaleService.GetString(k_RenameButtonLocaleKey);
            m_DeleteLayoutButton.label = m_LocaleService.GetString(k_DeleteButtonLocaleKey);
        }

        /// <summary>
        /// The panel closes at once while the confirmation is still open; because m_OpenedAsset
        /// survives the close, a later confirmation deletes the asset that was shown.
        /// </summary>
        void OnDeleteLayoutButtonPressed()
        {
            Dialog.DisplayConfirmation(ProjectContext.Instance.LocaleService.GetString(k_ConfirmDeleteLocaleKey), OnDeletionConfirmed);
            OnCloseButtonPressed();
        }

        async void OnDeletionConfirmed(bool result)
        {
            // A declined confirmation does nothing further, and the panel is already closed.
            if (!result)
            {
                return;
            }

            await m_AssetService.DeleteAsset(m_OpenedAsset);
            // The asset list is refreshed only after the deletion has completed.
            assetManagerUIController.RefreshPanel();
        }

        void OnRenameLayoutButtonPressed()
        {
            Dialog.DisplayTextInput(ProjectContext.Instance.LocaleService.GetString(k_RenameTextLocaleKey), "NewName", RenameAssetAsync);
            OnCloseButtonPressed();
        }

        /// <summary>
        /// Works like deletion: the rename uses the remembered m_OpenedAsset, and the list
        /// refreshes only once the rename has finished.
        /// </summary>
        async Task RenameAssetAsync(string newName)
        {
            await m_AssetService.RenameAsset(m_OpenedAsset, newName);
            assetManagerUIController.RefreshPanel();
        }

        async void OnLoadLayoutButtonPressed()
        {
            // A null result takes the error branch below; in both branches the panel closes at the
            // end.
            var layout = await m_AssetService.RetrieveLayoutFromJson(m_OpenedAsset);
            if (layout != null)
            {
                // Any open layout is closed and streaming stopped first, so streaming always
                // restarts from a clean state before the new layout is applied.
                if (m_LayoutService.Current != null)
                {
                    m_LayoutService.CloseLayout();
                    m_AppStateService.StopStreaming();
                }

                m_AppStateService.StartStreaming();
                m_LayoutService.UpdateLayout(layout, true);
                assetManagerUIController.Hide();
            }
            else
            {
                // Only the selected organization's id is logged, not the asset.
                Debug.LogError($"Invalid Organization ID: {m_AssetService.SelectedOrganization.Id}");
            }

            OnCloseButtonPressed();
        }

        /// <summary>
        /// Hides the panel and menu, drops the thumbnail so the next asset never briefly shows the
        /// old one, and tells listeners through onAssetDeselected.
        /// </summary>
        void OnCloseButtonPressed()
        {
            m_AssetInfoPanelRoot.style.display = DisplayStyle.None;
            m_Menu.style.display = DisplayStyle.None;
            m_Icon.style.backgroundImage = (Texture2D)null;
            m_Menu.style.display = DisplayStyle.None;
            m_AssetService.onAssetDeselected?.Invoke();
        }

        /// <summary>
        /// Buttons are hidden first so a previous asset's buttons cannot stay visible while this
        /// asset's checks are pending.
        /// </summary>
        async void AssetSelected(IAsset asset)
        {
            m_StreamButton.style.display = DisplayStyle.None;
            m_AddButton.style.display = DisplayStyle.None;
            m_LoadLayoutButton.style.display = DisplayStyle.None;
            m_AssetInfoPanelRoot.style.display = DisplayStyle.Flex;
            m_AssetNameLabel.text = asset.Name;
            m_OpenedAsset = asset;
            m_AssetTypeLabel.text = asset.Type.ToString();
            m_AssetVersionLabel.text = asset.Descriptor.AssetVersion.ToString();
            // Dates use a two-digit day, abbreviated month name, four-digit year, then 24-hour
            // time.
            m_AssetUpdateLabel.text = asset.AuthoringInfo.Updated.ToString("dd-MMM-yyyy HH:mm:ss");
            // Not awaited: the two author labels fill in whenever the member lookups finish,
            // independently of the thumbnail download below.
            AssignName(asset.AuthoringInfo.UpdatedBy, asset.AuthoringInfo.CreatedBy);
            m_AssetCreateLabel.text = asset.AuthoringInfo.Created.ToString("dd-MMM-yyyy HH:mm:ss");
            // The thumbnail request is 200 in size; the buttons below are not made visible until
            // this await completes, and not at all once another asset has been selected meanwhile.
            var texture = await Utilities.DownloadThumbnail(asset, 200);
            if (m_OpenedAsset != asset)
            {
                return;
            }

            m_Icon.style.backgroundImage = texture;
            // Listeners are asked for this asset's data only after the stale-selection check, so a
            // superseded selection triggers no request.
            m_AssetService.onRequestDataForAsset?.Invoke(asset);
            if (m_AssetService.IsAssetStreamable(asset))
            {
                m_StreamButton.style.display = DisplayStyle.Flex;
            }

            if (m_AssetService.IsAssetPlaceable(asset))
            {
                m_AddButton.style.display = DisplayStyle.Flex;
            }

            // Checked last so that, for a layout, only the load button remains, hiding stream and
            // add even if those checks also passed.
            if (m_AssetService.IsAssetLayout(asset))
            {
                m_LoadLayoutButton.style.display = DisplayStyle.Flex;
                m_StreamButton.style.display = DisplayStyle.None;
                m_AddButton.style.display = DisplayStyle.None;
            }

            // Guests never see the rename/delete menu button; everyone else sees it for every
            // asset.
            m_MenuButton.style.display = ProjectContext.Instance.IsGuest ? DisplayStyle.None : DisplayStyle.Flex;
        }

        async Task AssignName(UserId updatedBy, UserId createdBy)
        {
            // A failed lookup leaves the labels empty rather than showing the previous asset's
            // authors, and is logged.
            m_AssetUpdateByLabel.text = m_AssetCreateByLabel.text = string.Empty;
            try
            {
                // The lookups run one after the other; if the first throws, the second is skipped
                // and both labels stay empty.
                m_AssetUpdateByLabel.text = await GetNameByID(updatedBy);
                m_AssetCreateByLabel.text = await GetNameByID(createdBy);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Resolves a user id to a display name by fetching that member from the currently selected
        /// organization.
        /// </summary>
        async Task<string> GetNameByID(UserId id)
        {
            return (await m_AssetService.SelectedOrganization.GetMemberAsync(id)).Name;
        }

        void OnStreamButtonPressed()
        {
            // While another operation is in progress, only an info dialog is shown and the panel
            // stays open.
            if (ProgressManager.IsBusy)
            {
                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString(k_BusyTextLocaleKey));
                return;
            }

            // The panel and the asset manager are hidden before streaming is reset, and the
            // remembered asset is still used below.
            OnCloseButtonPressed();
            assetManagerUIController.Hide();
            if (m_LayoutService.Current != null)
            {
                m_LayoutService.CloseLayout();
                m_AppStateService.StopStreaming();
            }

            m_AppStateService.StartStreaming();
            // Streaming starts before a new empty layout is created around the opened asset,
            // mirroring the layout-loading order.
            m_LayoutService.CreateEmptyLayout(m_OpenedAsset);
        }

        void OnAddButtonPressed()
        {
            // Unlike streaming, adding does no busy check and does not close or restart the
            // current layout.
            OnCloseButtonPressed();
            assetManagerUIController.Hide();
            // Places the asset into the open layout; with no layout open nothing is placed.
            m_LayoutService.Current?.AddPlaceableObject(m_OpenedAsset);
        }
    }
}
