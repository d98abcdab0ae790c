/*
 * Keeps a scroll-view list of rows in step with the current layout's placeable objects, polling
 * from Update. A refresh runs only when the layout's IsDirty flag is set or the selected object
 * changes. UpdatePanel then hides rows whose GUID has left the layout, creates rows for new GUIDs,
 * re-shows and refreshes the rest, and clears IsDirty. Rows are pooled by GUID and are only ever
 * hidden, never removed. Each row's buttons are wired once, when the row is created, and call into
 * LayoutService and its current layout.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.AppUI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace Unity.Cloud.CSEDemo
{
    public class HierarchyPanelUIController : MonoBehaviour
    {
        // UI element names
        const string k_HierarchyPanelName = "HierarchyPanel";
        const string k_BlockerName = "Blocker";
        const string k_TitleName = "Title";
        const string k_PanelHideButtonName = "PanelHideButton";
        const string k_PanelShowButtonName = "PanelShowButton";
        const string k_ItemNameButtonName = "ItemNameButton";
        const string k_ShowButtonName = "Show";
        const string k_HideButtonName = "Hide";
        const string k_DeleteButtonName = "Delete";
        const string k_DuplicateButtonName = "Duplicate";
        
        const string k_HierarchyLocaleKey = "Hierarchy";

        /// <summary>
        /// Instantiated once per new GUID to build a row; it must contain buttons named
        /// ItemNameButton, Show, Hide, Delete and Duplicate, or the Q lookups below return null.
        /// </summary>
        [Tooltip("The template for hierarchy items in the UI.")]
        [SerializeField]
        VisualTreeAsset hierarchyItemTemplate;

        // UI elements
        VisualElement m_HierarchyPanel;
        VisualElement m_Blocker;
        ScrollView m_ScrollView;
        ActionButton m_PanelHideButton;
        ActionButton m_PanelShowButton;
        
        // Bookkeeping
        Dictionary<string, VisualElement> m_ItemPool = new(); // Maps PlaceableObject GUIDs to their UI elements
        
        // Services
        LayoutService m_LayoutService;
        /// <summary>
        /// The selection seen at the last refresh, compared by reference so that a change of
        /// selection alone triggers a refresh.
        /// </summary>
        PlaceableObject m_LastSelectedObject;
        LocaleService m_LocaleService;

        /// <summary>
        /// Needs ProjectContext.Instance ready by Awake and a UIDocument on the same GameObject.
        /// </summary>
        void Awake()
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_LayoutService = ProjectContext.Instance.LayoutService;
            var root = GetComponent<UIDocument>().rootVisualElement;
            m_HierarchyPanel = root.Q<VisualElement>(k_HierarchyPanelName);
            m_Blocker = root.Q<VisualElement>(k_BlockerName);
            // Takes the first ScrollView inside the panel, since the query gives no name; rows are
            // appended to it.
            m_ScrollView = m_HierarchyPanel.Q<ScrollView>();
            m_HierarchyPanel.Q<Label>(k_TitleName).text = m_LocaleService.GetString(k_HierarchyLocaleKey);
            SetupPanelButtons(root);
        }

        void Update()
        {
            if (m_LayoutService.Current == null)
            {
                return; // Not initialized yet
            }
            // A refresh is skipped only when both conditions hold, so a selection change alone
            // re-runs UpdatePanel over every row to move the bold styling.
            if (!m_LayoutService.Current.IsDirty && m_LastSelectedObject == m_LayoutService.SelectedObject)
            {
                return; // No changes to update
            }
            
            m_LastSelectedObject = m_LayoutService.SelectedObject;
            UpdatePanel(m_LayoutService.Current);
        }
        
        void SetupPanelButtons(VisualElement root)
        {
            m_PanelHideButton = root.Q<ActionButton>(k_PanelHideButtonName);
            m_PanelShowButton = root.Q<ActionButton>(k_PanelShowButtonName);
            m_PanelShowButton.clicked += () => SetPanelVisibility(true);
            m_PanelHideButton.clicked += () => SetPanelVisibility(false);
            // The panel starts visible, so only the hide button shows at first.
            m_PanelShowButton.style.display = DisplayStyle.None;
        }
        
        // Updates the visibility of the panel and button.
        void SetPanelVisibility(bool isVisible)
        {
            m_HierarchyPanel.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            m_PanelHideButton.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            m_PanelShowButton.style.display = isVisible ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void UpdatePanel(Layout layout)
        {
            // Update item pools so we can hide/show items as needed.
            var currentObjects = new HashSet<string>(layout.PlaceableObjects.Select(po => po.GUID));
            // Example: pool {A,B,C} with layout {B,D} hides A and C, re-shows B and creates D.
            var itemsToHide = m_ItemPool.Keys.ToList().Where(guid => !currentObjects.Contains(guid));
            
            // Hide items not in the current layout
            foreach (var hiddenGuid in itemsToHide)
            {
                // The element stays in the pool and the scroll view, so if the GUID returns, the
                // same row and its wired callbacks are reused.
                m_ItemPool[hiddenGuid].style.display = DisplayStyle.None;
            }

            // Update or create items for current objects
            foreach (var placeableObject in layout.PlaceableObjects)
            {
                if (!m_ItemPool.TryGetValue(placeableObject.GUID, out var item))
                {
                    // Create new item if it doesn't exist
                    item = CreateHierarchyItem(placeableObject);
                    m_ItemPool[placeableObject.GUID] = item;
                    m_ScrollView.Add(item);
                }
                else
                {
                    item.style.display = DisplayStyle.Flex;
                }
                
                // Runs for every current object, new or pooled, so names, selection and visibility
                // reflect this frame's state.
                UpdateHierarchyItem(item, placeableObject);
            }
            
            // Clearing the flag lets Update skip later frames until the layout is marked dirty
            // again or the selection changes.
            layout.IsDirty = false;
        }
        
        VisualElement CreateHierarchyItem(PlaceableObject placeableObject)
        {
            var itemTemplate = hierarchyItemTemplate.Instantiate();
            itemTemplate.name = placeableObject.GUID;
            
            // The closures capture this placeableObject instance; a pooled row keeps acting on it
            // even if a later layout holds another instance with the same GUID.
            SetupItemCallbacks(itemTemplate, placeableObject);
            
            return itemTemplate;
        }
        
        void UpdateHierarchyItem(VisualElement item, PlaceableObject placeableObject)
        {
            // Update the object name shown on the item name button.
            var itemNameButton = item.Q<Button>(k_ItemNameButtonName);
            var itemName = placeableObject.Name;
            // Example: an 18-character name keeps its first 12 characters plus "..", while a name
            // of exactly 12 characters is left unchanged.
            if (itemName.Length > 12)
            {
                itemName = itemName[..12] + "..";
            }
            itemNameButton.text = itemName;
            
            // Example: index 0 of 3 variations appends "(1/3)", since the zero-based index is
            // shown one-based after the possibly shortened name.
            if (placeableObject.VariationCount != 0)
            {
                // Add variation suffix if the object has variations
                itemNameButton.text += $"({placeableObject.ActiveVarationIndex + 1}/{placeableObject.VariationCount})";
            }
            
            var showButton = item.Q<Button>(k_ShowButtonName);
            var hideButton = item.Q<Button>(k_HideButtonName);
            var isSelected = m_LayoutService.SelectedObject == placeableObject;
            itemNameButton.style.unityFontStyleAndWeight = isSelected ? FontStyle.Bold : FontStyle.Normal;
            
            // Toggle show/hide buttons to reflect object visibility
            var isVisible = placeableObject.Visible;
            // Exactly one of the two buttons shows: Hide while the object is visible, Show while
            // it is hidden.
            showButton.style.display = isVisible ? DisplayStyle.None : DisplayStyle.Flex;
            hideButton.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        void SetupItemCallbacks(VisualElement item, PlaceableObject placeableObject)
        {
            var showButton = item.Q<Button>(k_ShowButtonName);
            var hideButton = item.Q<Button>(k_HideButtonName);
            var nameButton = item.Q<Button>(k_ItemNameButtonName);
            var deleteButton = item.Q<Button>(k_DeleteButtonName);
            var duplicateButton = item.Q<Button>(k_DuplicateButtonName);

            // Show, Hide, Delete and Duplicate act on m_LayoutService.Current at click time, not
            // on the layout the row was built from.
            showButton.clicked += () =>
            {
                m_LayoutService.Current.ShowPlaceableObject(placeableObject);
            };
            
            hideButton.clicked += () =>
            {
                m_LayoutService.Current.HidePlaceableObject(placeableObject);
            };
            
            nameButton.clicked += () =>
            {
                m_LayoutService.SelectPlaceableObject(placeableObject);
            };
            
            deleteButton.clicked += () =>
            {
                m_LayoutService.Current.RemovePlaceableObject(placeableObject);
                // Deselects after every removal, whether or not the removed object was the
                // selected one.
                m_LayoutService.DeselectObject();
            };

            // The clicked event gets no task back, so the click handler returns before duplication
            // finishes.
            duplicateButton.clicked += async () =>
            {
                await m_LayoutService.Current.DuplicatePlaceableObject(placeableObject);
            };
        }
    }
}
