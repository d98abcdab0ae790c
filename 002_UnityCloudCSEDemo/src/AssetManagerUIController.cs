using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.AppUI.UI;
using Unity.Cloud.Assets;
using Unity.Cloud.Identity;
using UnityEngine;
using UnityEngine.UIElements;
using TextField = Unity.AppUI.UI.TextField;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Manages the UI logic for the asset manager, including handling user interactions and updating the UI.
    /// </summary>
    public class AssetManagerUIController : MonoBehaviour
    {
        const string k_AssetRootName = "Asset"; // Name of the root visual element for assets.
        const string k_AssetPanelName = "AssetPanel"; // Name of the asset panel.
        const string k_OrganisationButtonName = "OrganisationButton"; // Name of the organisation button.
        const string k_AssetProjecetScrollListName = "AssetProjectScrollList"; // Name of the asset project scroll list.
        const string k_CollectionScrollListName = "CollectionScrollList"; // Name of the collection scroll list.
        const string k_SearchBarName = "SearchBar"; // Name of the search bar.
        const string k_ClearSearchButtonName = "ClearSearch"; // Name of the clear search button.
        const string k_AssetPreloaderName = "AssetPreloader"; // Name of the asset preloader.
        const string k_ItemUIName = "ItemUI"; // Name of the item UI.
        const string k_IconPlaceHolderName = "IconPlaceHolder"; // Name of the icon placeholder.
        const string k_StreamableTagName = "StreamableTag"; // Name of the streamable tag.
        const string k_StreamableLabelName = "StreamableLabel"; // Name of the streamable label.
        const string k_PlaceableTagName = "PlaceableTag"; // Name of the placeable tag.
        const string k_PlaceableLabelName = "PlaceableLabel"; // Name of the placeable label.
        const string k_LayoutTagName = "LayoutTag"; // Name of the layout tag.
        const string k_LayoutLabelName = "LayoutLabel"; // Name of the layout label.
        const string k_PanelTitleName = "PanelTitle"; // Name of the asset panel title.
        const string k_AssetScrollContentName = "AssetScrollContent"; // Name of the asset scroll content.

        const string k_OrganisationLocaleKey = "Organisation";
        const string k_AssetManagerLocaleKey = "AssetManager";
        const string k_SearchAssetsLocaleKey = "SearchAssets";
        const string k_StreamableLocaleKey = "Streamable";
        const string k_PlaceableLocaleKey = "Placeable";
        const string k_LayoutLocaleKey = "Layout";
        const string k_LayoutsCollectionName = "Layouts";
        const string k_SelectedOrganisationKey = "SelectedOrganisation";

        [Tooltip("Reference to the UI Document containing the root visual element.")]
        [SerializeField] UIDocument m_AssetsUIDocument; // Reference to the UI Document.

        [Tooltip("Template for the organization popover UI.")]
        [SerializeField] VisualTreeAsset m_OrganisationPopoverTemplate; // Template for the organization popover.

        [Tooltip("Template for the asset item UI.")]
        [SerializeField] VisualTreeAsset m_AssetItemTemplate; // Template for the asset item.

        [Tooltip("Scriptable object containing asset type icons.")]
        [SerializeField] AssetTypeIcons m_AssetPlaceHolderScriptableObject; // Scriptable object for asset type icons.

        public static System.Action<VisualElement, AssetType> AssetIconLoadFailed; // Action to handle failed asset icon loads.

        AssetService m_AssetService; // Service for asset management.

        LayoutService m_LayoutService;

        IdentityService m_IdentityService;

        VisualElement m_AssetsRoot; // Root visual element for assets.

        VisualElement m_AssetPanel; // Asset panel visual element.

        VisualElement m_Preloader; // Asset preloader visual element.

        ActionButton m_OrganisationButton; // Button for selecting organisation.

        ActionButton m_AllAssetProjectsButton; // Button for all asset projects.

        ActionButton m_AllCollectionsButton; // Button for all collections.

        IconButton m_ClearSearchButton; // Button for clearing search.

        ScrollView m_AssetProjectScrollList; // Scroll view for asset projects.

        ScrollView m_CollectionScrollList; // Scroll view for collections.

        VisualElement m_AssetScrollContent; // Visual element for asset scroll content.

        TextField m_SearchBar; // Text field for search input.

        Popover m_OrganisationPopover; // Popover for organisation selection.

        List<IOrganization> m_ListOfOrg = new List<IOrganization>(); // List of organisations.

        LocaleService m_LocaleService; // Service for localization.

        Text m_PanelTitle; // Title text element of the asset panel.

        Dictionary<IAsset, VisualElement> m_AssetGridItems = new Dictionary<IAsset, VisualElement>(); // Dictionary of asset grid items.

        /// <summary>
        /// Initializes the UI components and sets up event listeners.
        /// </summary>
        async void Awake()
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_AssetService = ProjectContext.Instance.AssetService;
            m_IdentityService = ProjectContext.Instance.IdentityService;
            m_LayoutService = ProjectContext.Instance.LayoutService;

            // This runs first because OnAuthStateChanged and every later handler read the UI
            // fields that it assigns.
            InitialiseUI();

            // This subscription is made before the await so that an authentication change during
            // project initialisation still reaches this panel. The asset service events are only
            // subscribed after initialisation has finished.
            m_IdentityService.OnAuthenticationStateChangedEvent += OnAuthStateChanged;

            // Wait for the project context to be initialized.
            await ProjectContext.Instance.InitializationTcs.Task;
            // A panel destroyed meanwhile has already unsubscribed in OnDestroy.
            if (!this)
            {
                return;
            }

            AssetIconLoadFailed += OnAssetIconLoadedFailed;

            m_AssetService.onOrganisationsLoaded += OnOrganisationsLoaded;
            m_AssetService.onAssetProjectsLoaded += OnAssetProjectsLoaded;
            m_AssetService.onCollectionsLoaded += OnCollectionsLoaded;
            m_AssetService.onAssetsLoaded += OnAssetsFiltered;
        }

        void OnDestroy()
        {
            m_IdentityService.OnAuthenticationStateChangedEvent -= OnAuthStateChanged;
            m_AssetService.onOrganisationsLoaded -= OnOrganisationsLoaded;
            m_AssetService.onAssetProjectsLoaded -= OnAssetProjectsLoaded;
            m_AssetService.onCollectionsLoaded -= OnCollectionsLoaded;
            m_AssetService.onAssetsLoaded -= OnAssetsFiltered;
            AssetIconLoadFailed -= OnAssetIconLoadedFailed;

            m_OrganisationButton.clicked -= OnOrganisationButtonClicked;
            m_SearchBar.UnregisterValueChangingCallback(OnSearchBarValueChanging);
            m_SearchBar.UnregisterValueChangedCallback(OnSearchBarValueChanged);
            m_ClearSearchButton.clicked -= OnClearSearchButtonClicked;
        }

        /// <summary>
        /// Initializes the UI elements and sets up the necessary event handlers.
        /// </summary>
        void InitialiseUI()
        {
            m_AssetsRoot = m_AssetsUIDocument.rootVisualElement.Q<VisualElement>(k_AssetRootName);
            m_AssetPanel = m_AssetsRoot.Q<VisualElement>(k_AssetPanelName);
            m_PanelTitle = m_AssetPanel.Q<Text>(k_PanelTitleName);

            // Initialize and configure the organisation button.
            m_OrganisationButton = m_AssetsRoot.Q<ActionButton>(k_OrganisationButtonName);
            m_OrganisationButton.clicked += OnOrganisationButtonClicked;

            // Initialize and configure the asset project scroll list.
            m_AssetProjectScrollList = m_AssetsRoot.Q<ScrollView>(k_AssetProjecetScrollListName);

            m_CollectionScrollList = m_AssetsRoot.Q<ScrollView>(k_CollectionScrollListName);

            m_AssetScrollContent = m_AssetsRoot.Q<VisualElement>(k_AssetScrollContentName);

            m_SearchBar = m_AssetsRoot.Q<TextField>(k_SearchBarName);
            m_SearchBar.RegisterValueChangingCallback(OnSearchBarValueChanging);
            m_SearchBar.RegisterValueChangedCallback(OnSearchBarValueChanged);

            m_ClearSearchButton = m_AssetsRoot.Q<IconButton>(k_ClearSearchButtonName);
            m_ClearSearchButton.clicked += OnClearSearchButtonClicked;

            m_Preloader = m_AssetsRoot.Q<VisualElement>(k_AssetPreloaderName);

            m_PanelTitle.text = m_LocaleService.GetString(k_AssetManagerLocaleKey);
            m_OrganisationButton.label = m_LocaleService.GetString(k_OrganisationLocaleKey);
            m_SearchBar.placeholder = m_LocaleService.GetString(k_SearchAssetsLocaleKey);
        }

        /// <summary>
        /// Runs on every authentication change. A guest always ends up with the service account
        /// organisation selected, and a logout empties all three lists and hides the panel, so
        /// stale results never show after signing out.
        /// </summary>
        void OnAuthStateChanged(AuthenticationState state)
        {
            // This forces the service account organisation to be auto selected if opened as a guest
            // as this is the only organization available to the user.
            if (ProjectContext.Instance.IsGuest && state == AuthenticationState.LoggedIn)
            {
                // The list is built as objects so that the same handler the organisation ListView
                // uses can be reused here unchanged.
                var listOfOrgs = new List<object>();
                listOfOrgs.Add(m_AssetService.ServiceAccountOrganization);
                OnOrganisationSelectionChanged(listOfOrgs);
            }

            // Clear the UI when the user logs out
            if (state == AuthenticationState.LoggedIn)
            {
                m_AssetsRoot.style.display = DisplayStyle.Flex;
            }
            else
            {
                m_AssetProjectScrollList.Clear();
                m_CollectionScrollList.Clear();
                m_AssetScrollContent.Clear();
                m_AssetsRoot.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Shows the asset manager UI.
        /// </summary>
        public void Show()
        {
            m_AssetsRoot.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hides the asset manager UI.
        /// </summary>
        public void Hide()
        {
            m_AssetsRoot.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Toggles the visibility of the asset manager UI.
        /// </summary>
        public void ToggleAssetManagerPanel()
        {
            if (m_AssetsRoot.style.display == DisplayStyle.Flex)
            {
                Hide();
            }
            else
            {
                Show();
            }

            // Tags are recomputed on every toggle because whether an asset is placeable depends on
            // the current layout. Any selected asset is also deselected.
            UpdateAssetTags();
            m_AssetService.onAssetDeselected?.Invoke();
        }

        void OnClearSearchButtonClicked()
        {
            // Without notify, so the value-changed callback does not start a second search on top
            // of the empty one invoked next.
            m_SearchBar.SetValueWithoutNotify(string.Empty);
            m_AssetService.onAssetSearch?.Invoke(string.Empty);
        }

        /// <summary>
        /// Both the in-progress value and the committed value start a search. The preloader stays
        /// visible until OnAssetsFiltered hides it.
        /// </summary>
        void OnSearchBarValueChanged(ChangeEvent<string> evt)
        {
            m_AssetService.onAssetSearch?.Invoke(evt.newValue);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        void OnSearchBarValueChanging(ChangingEvent<string> evt)
        {
            m_AssetService.onAssetSearch?.Invoke(evt.newValue);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        void OnAssetIconLoadedFailed(VisualElement iconVe, AssetType type)
        {
            var icon = m_AssetPlaceHolderScriptableObject.GetAssetTypeIcon(type);
            iconVe.style.backgroundImage = icon;
        }

        async Task UpdateGridItemThumbnail(VisualElement item, IAsset asset)
        {
            var itemUI = item.Q<VisualElement>(k_ItemUIName);
            var iconPlaceHolder = itemUI.Q<VisualElement>(k_IconPlaceHolderName);

            if (asset.PreviewFile != null)
            {
                // The thumbnail is requested at 50. When the download yields nothing, the icon for
                // the asset type is used instead. Assets without a preview file keep the
                // placeholder from the template.
                var icon = await Utilities.DownloadThumbnail(asset, 50);

                if (icon)
                {
                    iconPlaceHolder.style.backgroundImage = icon;
                }
                else
                {
                    AssetIconLoadFailed.Invoke(iconPlaceHolder, asset.Type);
                }
            }
        }

        /// <summary>
        /// Every tag is hidden first so the method can be run again on an existing item, as
        /// UpdateAssetTags does, and the result depends only on the asset and the current layout
        /// state.
        /// </summary>
        void UpdateGridItem(VisualElement item, IAsset asset)
        {
            var assetId = asset.Descriptor.AssetId.ToString(); // Get the asset ID.
            item.name = "GridItem_" + assetId; // Set the item name using the asset ID.

            var itemUI = item.Q<VisualElement>(k_ItemUIName); // Get the ItemUI element.
            itemUI.Q<Text>().text = asset.Name; // Set the asset name in the UI.

            // Set up the 'Streamable' tag.
            var streamableTag = itemUI.Q<VisualElement>(k_StreamableTagName);
            var streamableTagLabel = itemUI.Q<Label>(k_StreamableLabelName);
            streamableTagLabel.text = m_LocaleService.GetString(k_StreamableLocaleKey);
            streamableTag.style.display = DisplayStyle.None;

            // Set up the 'Placeable' tag.
            var placeableTag = itemUI.Q<VisualElement>(k_PlaceableTagName);
            var placeableTagLabel = itemUI.Q<Label>(k_PlaceableLabelName);
            placeableTagLabel.text = m_LocaleService.GetString(k_PlaceableLocaleKey);
            placeableTag.style.display = DisplayStyle.None;

            // Set up the 'Layout' tag.
            var layoutTag = itemUI.Q<VisualElement>(k_LayoutTagName);
            var layoutTagLabel = itemUI.Q<Label>(k_LayoutLabelName);
            layoutTagLabel.text = m_LocaleService.GetString(k_LayoutLocaleKey);
            layoutTag.style.display = DisplayStyle.None;

            if (m_AssetService.IsAssetLayout(asset))
            {
                // If the asset is a layout asset, show the LayoutTag and modify the styles for the other tags and the asset item.

                layoutTag.style.display = DisplayStyle.Flex;
                streamableTag.style.display = DisplayStyle.None;
                placeableTag.style.display = DisplayStyle.None;
            }
            else if (m_AssetService.IsAssetStreamable(asset))
            {
                // If the asset is streamable, show the StreamableTag and modify the styles for the other tags and the asset item.
                streamableTag.style.display = DisplayStyle.Flex;
                item.style.display = DisplayStyle.Flex;
            }
            else
            {
                // Otherwise, show the appropriate tags based on the asset properties and layout system state.
                if (m_LayoutService.Current != null && m_AssetService.IsAssetPlaceable(asset))
                {
                    placeableTag.style.display = DisplayStyle.Flex;
                    item.style.display = DisplayStyle.Flex;
                }
            }
        }

        void OnAssetsFiltered(List<IAsset> assets)
        {
            // The preloader that the search and selection handlers showed is hidden once results
            // arrive, even when the list is empty.
            m_Preloader.style.display = DisplayStyle.None;
            PopulateAssetList(assets);
        }

        void PopulateAssetList(List<IAsset> assets)
        {
            // The grid and the map are cleared together so that UpdateAssetTags only ever visits
            // items that are currently shown.
            m_AssetScrollContent.Clear(); // Clear previous content.
            m_AssetGridItems.Clear();

            // Sort the asset based on if it's a Layout, a Streamable asset, and finally a Placeable asset.
            assets.Sort((a, b) =>
            {
                if (m_AssetService.IsAssetLayout(a) && !m_AssetService.IsAssetLayout(b))
                {
                    return -1;
                }
                if (!m_AssetService.IsAssetLayout(a) && m_AssetService.IsAssetLayout(b))
                {
                    return 1;
                }
                if (m_AssetService.IsAssetStreamable(a) && !m_AssetService.IsAssetStreamable(b))
                {
                    return -1;
                }
                if (!m_AssetService.IsAssetStreamable(a) && m_AssetService.IsAssetStreamable(b))
                {
                    return 1;
                }
                if (m_AssetService.IsAssetPlaceable(a) && !m_AssetService.IsAssetPlaceable(b))
                {
                    return -1;
                }
                if (!m_AssetService.IsAssetPlaceable(a) && m_AssetService.IsAssetPlaceable(b))
                {
                    return 1;
                }
                return string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
            });

            foreach (var asset in assets) // Loop through each asset.
            {
                VisualElement item = m_AssetItemTemplate.Instantiate(); // Instantiate the asset item template.

                // Dictionary.Add throws on a key that is already present, so each asset may appear
                // only once in the list.
                m_AssetGridItems.Add(asset, item); // Map the asset item UI to the asset object.

                m_AssetScrollContent.Add(item); // Add the asset item to the grid.

                // The lambda captures the asset of this iteration only. A foreach variable is new
                // on every pass, so each item selects its own asset.
                item.RegisterCallback<ClickEvent>(_ =>
                {
                    m_AssetService.onAssetSelected?.Invoke(asset);
                }); // On click, show preview of asset.

                UpdateGridItem(item, asset); // Apply logic to each grid item.

                // This is not awaited, so thumbnails arrive later and the items show their names
                // and tags first. Do not rely on a thumbnail being present once this method
                // returns.
                UpdateGridItemThumbnail(item, asset); // Apply thumbnail to grid item.
            }
        }

        void UpdateAssetTags()
        {
            m_AssetGridItems.ToList().ForEach(item =>
            {
                var asset = item.Key;
                var gridItem = item.Value;
                UpdateGridItem(gridItem, asset);
            });
        }

        void OnAssetProjectsLoaded(List<IAssetProject> assetProjects)
        {
            m_AssetProjectScrollList.Clear(); // Clear previous projects.
            m_CollectionScrollList.Clear(); // Clear collection list.

            // A null or empty project list shows a message instead of buttons, and hides the
            // preloader because no later query will do so.
            if (assetProjects == null || assetProjects.Count == 0)
            {
                m_Preloader.style.display = DisplayStyle.None;

                m_AssetProjectScrollList.Add(new Text("No Project Found"));
                return;
            }

            // "All Assets" button to view all assets across projects.
            m_AllAssetProjectsButton = new ActionButton()
            {
                label = "All Assets",
                size = Size.Small,
                style = { marginBottom = 10 }
            };

            m_AllAssetProjectsButton.clicked += OnAllAssetsButtonClicked;

            m_AssetProjectScrollList.Add(m_AllAssetProjectsButton);
            m_AllAssetProjectsButton.selected = true;
            m_AllAssetProjectsButton.accent = true;

            foreach (var assetProject in assetProjects)
            {
                var assetProjectButton = new ActionButton()
                {
                    label = assetProject.Name,
                    size = Size.Small,
                    style = { marginBottom = 10 }
                };

                assetProjectButton.clicked += () =>
                {
                    // This query also finds the "All Assets" button, so it is deselected together
                    // with the project buttons.
                    var projectButtons = m_AssetProjectScrollList.Query<ActionButton>().ToList();
                    foreach (var button in projectButtons)
                    {
                        button.selected = false;
                        button.accent = false;
                    }

                    assetProjectButton.selected = true;
                    assetProjectButton.accent = true;
                    OnAssetProjectSelectionChanged(assetProject);
                };

                m_AssetProjectScrollList.Add(assetProjectButton);

                // This is to select the Unity Cloud Demo asset project by default for guest users.
                if (ProjectContext.Instance.IsGuest && assetProject.Name == "Unity Cloud Demo")
                {
                    OnAssetProjectSelectionChanged(assetProject);
                    m_AllAssetProjectsButton.selected = false;
                    m_AllAssetProjectsButton.accent = false;
                    assetProjectButton.selected = true;
                    assetProjectButton.accent = true;
                }
            }
        }

        void OnAssetProjectSelectionChanged(IAssetProject assetProject)
        {
            m_CollectionScrollList.Clear(); // Clear collections while querying.
            // The search text is reset without notify, so that no search query competes with the
            // project query.
            m_SearchBar.SetValueWithoutNotify(string.Empty);

            // Call delegate to query collections relating to selected asset project.
            m_AssetService.onAssetProjectSelected?.Invoke(assetProject);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        void OnAllAssetsButtonClicked()
        {
            var projectButtons = m_AssetProjectScrollList.Query<ActionButton>().ToList();
            foreach (var button in projectButtons)
            {
                button.selected = false;
                button.accent = false;
            }

            m_CollectionScrollList.Clear(); // Clear collections while querying.
            m_AllAssetProjectsButton.selected = true;
            m_AllAssetProjectsButton.accent = true;
            m_SearchBar.SetValueWithoutNotify(string.Empty);

            // Call delegate to query all assets.
            m_AssetService.onRequestAssetProjects?.Invoke(true);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Refreshing resets the panel to all assets and requests the projects again.
        /// </summary>
        public void RefreshPanel()
        {
            OnAllAssetsButtonClicked();
        }

        void OnCollectionsLoaded(List<IAssetCollection> collections)
        {
            m_CollectionScrollList.Clear(); // Clear existing collections.

            // An empty collection list hides the preloader for the same reason, since no asset
            // query follows.
            if (collections == null || collections.Count == 0)
            {
                m_Preloader.style.display = DisplayStyle.None;

                m_CollectionScrollList.Add(new Text("No Collection Found"));
                return;
            }

            // "All Collections" button to select all assets across all collections in currently selected Asset Project.
            m_AllCollectionsButton = new ActionButton() { label = "All Collections", size = Size.Small, style = { marginBottom = 10 } };
            m_AllCollectionsButton.clicked += OnAllCollectionsButtonPressed;

            m_CollectionScrollList.Add(m_AllCollectionsButton);
            m_AllCollectionsButton.accent = true;
            m_AllCollectionsButton.selected = true;

            foreach (var collection in collections) // Loop through each collection.
            {
                var collectionButton = new ActionButton()
                {
                    label = collection.Name,
                    size = Size.Small,
                    style = { marginBottom = 10 },
                };

                collectionButton.clicked += () =>
                {
                    var collectionButtons = m_CollectionScrollList.Query<ActionButton>().ToList();

                    foreach (var button in collectionButtons)
                    {

                        button.selected = false;
                        button.accent = false;
                    }

                    collectionButton.selected = true;
                    collectionButton.accent = true;
                    m_SearchBar.SetValueWithoutNotify(string.Empty);

                    m_AssetService.onCollectionSelected?.Invoke(collection);
                    m_Preloader.style.display = DisplayStyle.Flex;
                };

                m_CollectionScrollList.Add(collectionButton);

                // This is to select the Layouts collection by default for guest users.
                if (ProjectContext.Instance.IsGuest && collection.Name == k_LayoutsCollectionName)
                {
                    collectionButton.selected = true;
                    collectionButton.accent = true;
                    m_AllCollectionsButton.selected = false;
                    m_AllCollectionsButton.accent = false;

                    m_AssetService.onCollectionSelected?.Invoke(collection);
                    m_Preloader.style.display = DisplayStyle.Flex;
                }
            }
        }

        void OnAllCollectionsButtonPressed()
        {
            var collectionButtons = m_CollectionScrollList.Query<ActionButton>().ToList();

            foreach (var button in collectionButtons)
            {
                button.selected = false;
                button.accent = false;
            }

            m_AllCollectionsButton.selected = true;
            m_AllCollectionsButton.accent = true;
            m_SearchBar.SetValueWithoutNotify(string.Empty);

            // Null stands for all collections in the selected project.
            m_AssetService.onCollectionSelected?.Invoke(null);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        void OnOrganisationButtonClicked()
        {
            var popoverElement = m_OrganisationPopoverTemplate.Instantiate();

            // Setup list view with sorted organisations.
            var listView = popoverElement.Q<ListView>();
            listView.makeItem = MakeOrganisationItem;
            listView.bindItem = OrganisationListBindItem;
            listView.itemsSource = m_ListOfOrg;
            // A new popover and ListView are built on every click, so the list shows whatever
            // m_ListOfOrg holds at that moment.
            listView.selectionChanged += OnOrganisationSelectionChanged;
            listView.fixedItemHeight = 36;

            m_OrganisationPopover = Popover.Build(m_OrganisationButton, popoverElement).SetOutsideClickDismiss(true);  // Create and configure the popover
            m_OrganisationPopover.Show(); // Show the popover
        }

        /// <summary>
        /// The cast holds because MakeOrganisationItem always creates a Text element.
        /// </summary>
        void OrganisationListBindItem(VisualElement veText, int index)
        {
            var org = m_ListOfOrg[index];
            ((Text)veText).text = org.Name;
        }

        void OnOrganisationSelectionChanged(IEnumerable<object> items)
        {
            m_AssetPanel.style.display = DisplayStyle.Flex;
            m_AssetProjectScrollList.Clear();
            m_CollectionScrollList.Clear();

            // Only the first selected item is used, so items must not be empty. Anything that is
            // not an IOrganization leaves the selection unchanged but still resets the lists.
            if (items.First() is IOrganization organisationInfo)
            {
                // The id is stored as a string and matched again by ToString in
                // OnOrganisationsLoaded, so both sides must keep using the same format.
                PlayerPrefs.SetString(k_SelectedOrganisationKey, organisationInfo.Id.ToString());

                m_AssetService.onOrganisationSelected?.Invoke(organisationInfo);
                m_OrganisationButton.label = organisationInfo.Name;
            }

            m_OrganisationPopover?.Dismiss();
            m_SearchBar.SetValueWithoutNotify(string.Empty);
            m_Preloader.style.display = DisplayStyle.Flex;
        }

        VisualElement MakeOrganisationItem()
        {
            return new Text { size = TextSize.M }; // Create a new text element for each organisation.
        }

        void OnOrganisationsLoaded(List<IOrganization> listOfOrg)
        {
            m_AssetsRoot.style.display = DisplayStyle.Flex;
            // With no organisations the button is disabled, and nothing else is selected or
            // loaded.
            if (listOfOrg.Count == 0)
            {
                m_OrganisationButton.SetEnabled(false);
                m_OrganisationButton.label = "No Organisations";
                return;
            }

            m_OrganisationButton.SetEnabled(true);
            // The organisation list is copied, so later changes to the list passed by the service
            // do not alter the items bound to the popover.
            m_ListOfOrg = new List<IOrganization>(listOfOrg);

            // For guests only the label is set here. The actual selection comes from
            // OnAuthStateChanged.
            if (ProjectContext.Instance.IsGuest)
            {
                m_OrganisationButton.label = m_ListOfOrg[0].Name; // Select the first organisation by default.
                return;
            }

            if (PlayerPrefs.HasKey(k_SelectedOrganisationKey))
            {
                var selectedOrgId = PlayerPrefs.GetString(k_SelectedOrganisationKey);
                var selectedOrg = m_ListOfOrg.FirstOrDefault(org => org.Id.ToString() == selectedOrgId);

                // When the saved organisation is no longer in the list, nothing is selected and
                // the button keeps its previous label.
                if (selectedOrg == null) { return; }
                m_AssetService.onOrganisationSelected?.Invoke(selectedOrg);
                m_OrganisationButton.label = selectedOrg.Name;
            }
            else
            {
                m_AssetService.onOrganisationSelected?.Invoke(m_ListOfOrg[0]); // Select the first organisation by default.
                m_OrganisationButton.label = m_ListOfOrg[0].Name;
            }
        }
    }
}
