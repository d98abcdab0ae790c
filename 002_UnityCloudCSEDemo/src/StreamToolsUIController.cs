/*
 * Builds the tool-bar buttons and a tabbed panel area for streaming tools inside a UI Toolkit
 * document. When StreamToolsController raises its initialising event, one action button is created
 * per tool and placed into one of three scroll lists, chosen by the tool's ParentList name; later
 * active-state events highlight that button. The static UpdateToolPanel action adds or removes a
 * tab and an instantiated panel for each tool that has one. Tab changes show the matching panel
 * and call OnToolOpened or OnToolClosed on the tool controllers. The tab items, the asset list in
 * the tabs' userData and the panel dictionary are changed together, so a tab index maps to an
 * asset and its panel.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.AppUI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controls the UI for the StreamTools.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class StreamToolsUIController : StreamToolsUIControllerBase
    {
        /// <summary>
        /// These names must match element names in the UI document; the three scroll-list names are
        /// also compared with each tool's ParentList to choose where its button goes.
        /// </summary>
        const string k_ToolScrollListTransformName = "ToolScrollListTransform";
        const string k_ToolScrollListTopName = "ToolScrollListTop";
        const string k_ToolScrollListCenterName = "ToolScrollListCenter";
        const string k_ToolPanelName = "ToolPanel";
        const string k_ToolTabsName = "ToolTabs";
        const string k_ToolViewName = "ToolTabsView";
        const string k_ActionButtonIconName = "appui-actionbutton__icon";

        [Tooltip("Reference to the UI document containing the root visual element.")]
        [SerializeField]
        UIDocument uiDocument;
        ScrollView m_ToolScrollListTransform;
        ScrollView m_ToolScrollListTop;
        ScrollView m_ToolScrollListCenter;
        VisualElement m_ToolPanel;
        Tabs m_ToolTabs;
        VisualElement m_ToolView;
        /// <summary>
        /// Lets OnToolActiveChanged find a tool's button by asset; it is created when the first
        /// tool button is added.
        /// </summary>
        Dictionary<StreamingToolAsset, ActionButton> m_toolButtons;
        /// <summary>
        /// Panels of the tools currently shown as tabs, keyed by asset; its count decides whether a
        /// newly added panel starts hidden.
        /// </summary>
        Dictionary<StreamingToolAsset, VisualElement> m_currentExistingToolPanels;

        /// <summary>
        /// With execution order -100, this Start runs ahead of default-order scripts, so the
        /// handlers are attached before those scripts start.
        /// </summary>
        void Start()
        {
            StreamToolsController.OnToolInitialising += OnToolInitialising;
            StreamToolsController.OnToolActiveChanged += OnToolActiveChanged;
            UpdateToolPanel += OnUpdateToolPanel;
            InitialiseUI();
        }

        /// <summary>
        /// Uses m_ToolTabs and m_ToolPanel directly, so it relies on InitialiseUI having found
        /// those elements.
        /// </summary>
        void OnDestroy()
        {
            StreamToolsController.OnToolInitialising -= OnToolInitialising;
            StreamToolsController.OnToolActiveChanged -= OnToolActiveChanged;
            m_ToolTabs.UnregisterValueChangedCallback(OnTabsValueChanged);
            UpdateToolPanel -= OnUpdateToolPanel;
            m_ToolPanel.style.display = DisplayStyle.None;
            m_ToolTabs.sourceItems = null;
            m_toolButtons?.Clear();
            m_ToolScrollListCenter?.Clear();
        }

        void InitialiseUI()
        {
            // Each element is looked up by name in the document's root; the results are cached for
            // every handler below.
            m_ToolScrollListTransform = uiDocument.rootVisualElement.Q<ScrollView>(k_ToolScrollListTransformName);
            m_ToolScrollListTop = uiDocument.rootVisualElement.Q<ScrollView>(k_ToolScrollListTopName);
            m_ToolScrollListCenter = uiDocument.rootVisualElement.Q<ScrollView>(k_ToolScrollListCenterName);
            m_ToolPanel = uiDocument.rootVisualElement.Q<VisualElement>(k_ToolPanelName);
            m_ToolTabs = uiDocument.rootVisualElement.Q<Tabs>(k_ToolTabsName);
            m_ToolView = uiDocument.rootVisualElement.Q<VisualElement>(k_ToolViewName);
            // The whole tool panel stays hidden until at least one tool with a panel is open.
            m_ToolPanel.style.display = DisplayStyle.None;
            // The bind callbacks are set before any items exist, so every tab created later goes
            // through ToolTabBindItem.
            m_ToolTabs.bindItem = ToolTabBindItem;
            m_ToolTabs.unbindItem = ToolTabUnbindItem;
            m_ToolTabs.RegisterValueChangedCallback(OnTabsValueChanged);
        }

        void OnUpdateToolPanel(StreamingToolAsset toolAsset, GameObject controller, bool active)
        {
            // Tools without a panel return here, which also skips the visibility update at the end
            // of the method.
            if (!toolAsset.HasPanel)
            {
                return;
            }
            //Show UI tool panel.
            if (active)
            {
                if (controller.TryGetComponent<StreamToolUIBase>(out var streamToolUIBase))
                {
                    // userData holds the asset list that runs in step with sourceItems; tab index
                    // i maps to element i of this list in the tab handlers.
                    m_ToolTabs.userData ??= new List<StreamingToolAsset>();
                    ((List<StreamingToolAsset>)m_ToolTabs.userData).Add(toolAsset);
                    var newTab = new TabItem
                    {
                        label = toolAsset.ToolName, //Tab label
                        userData = toolAsset
                    };
                    // The existing list is changed in place, then sourceItems is set to null and
                    // reassigned, so the control receives it again as its item source.
                    var tempContainer = m_ToolTabs.sourceItems as List<TabItem> ?? new();
                    tempContainer.Add(newTab);
                    m_ToolTabs.sourceItems = null;
                    m_ToolTabs.sourceItems = tempContainer;
                    m_currentExistingToolPanels ??= new();
                    // Each open tool gets its own instance of its UI asset; the controller
                    // GameObject is kept in the panel's userData so tab changes can reach its
                    // StreamToolControllerBase.
                    var toolPanel = streamToolUIBase.ToolUIAsset.Instantiate();
                    toolPanel.userData = controller;
                    m_ToolView.Add(toolPanel);
                    toolPanel.style.flexGrow = 1;
                    if (controller.TryGetComponent(out StreamToolUIBase streamToolUIBaseRef))
                    {
                        streamToolUIBaseRef.InitialiseUI(toolPanel, controller);
                    }

                    // Only the first open panel is shown and told it opened. For example, opening
                    // tool A and then tool B leaves A visible, and B stays hidden until its tab is
                    // chosen.
                    if (m_currentExistingToolPanels.Count != 0)
                    {
                        toolPanel.style.display = DisplayStyle.None;
                    }
                    else
                    {
                        if (controller.TryGetComponent(out StreamToolControllerBase toolControllerBase))
                        {
                            toolControllerBase.OnToolOpened();
                        }
                    }

                    // Dictionary.Add throws if the same asset is added again before it has been
                    // removed.
                    m_currentExistingToolPanels.Add(toolAsset, toolPanel); //Store tool panel. 
                }
            }
            else //Hide UI tool panel.
            {
                // Undoes the subscriptions its InitialiseUI made.
                if (controller.TryGetComponent(out StreamToolUIBase streamToolUIBase))
                {
                    streamToolUIBase.DisposeUI();
                }

                ((List<StreamingToolAsset>)m_ToolTabs.userData).Remove(toolAsset);

                // The tab whose userData is this asset is removed and the tabs are rebuilt, and
                // only then is the panel detached from the view; if no tab matches, the panel
                // dictionary is left unchanged.
                if (m_ToolTabs.sourceItems is List<TabItem> tempContainer)
                {
                    var itemToRemove = tempContainer.FirstOrDefault(x => (StreamingToolAsset)x.userData == toolAsset);
                    if (itemToRemove != null)
                    {
                        tempContainer.Remove(itemToRemove);
                        m_ToolTabs.sourceItems = null;
                        m_ToolTabs.sourceItems = tempContainer;
                        if (m_currentExistingToolPanels.Remove(toolAsset, out var toolPanel))
                        {
                            m_ToolView.Remove(toolPanel);
                        }
                    }
                }
            }

            // This runs after both adding and removing, so the outer panel is shown only while at
            // least one tab remains.
            m_ToolPanel.style.display = m_ToolTabs.items.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        
        void OnTabsValueChanged(ChangeEvent<int> evt)
        {
            //Discard this event
            if (evt.newValue == -1)
            {
                // An index of -1 matches no entry in the asset list.
                return;
            }

            if (m_ToolTabs.userData is not List<StreamingToolAsset> toolData || toolData.Count == 0)
            {
                return;
            }
            
            // The tab index maps straight into the asset list, because tabs and assets are
            // appended and removed together.
            var tabData = toolData[evt.newValue];
            // The chosen panel is shown and its controller gets OnToolOpened; every other panel is
            // hidden and its controller gets OnToolClosed. The controller test also treats a
            // destroyed GameObject as missing.
            foreach (var toolPanelKey in m_currentExistingToolPanels.Keys)
            {
                var toolPanel = m_currentExistingToolPanels[toolPanelKey];
                var controller = toolPanel.userData as GameObject;
                if (toolPanelKey == tabData)
                {
                    toolPanel.style.display = DisplayStyle.Flex;
                    if (controller && controller.TryGetComponent(out StreamToolControllerBase toolControllerBase))
                    {
                        toolControllerBase.OnToolOpened();
                    }
                }
                else
                {
                    toolPanel.style.display = DisplayStyle.None;
                    if (controller && controller.TryGetComponent(out StreamToolControllerBase toolControllerBase))
                    {
                        toolControllerBase.OnToolClosed();
                    }
                }
            }

            // After all panels are hidden, only the chosen panel is shown again, found by its
            // asset key.
            foreach (var toolPanel in m_currentExistingToolPanels.Values)
            {
                toolPanel.style.display = DisplayStyle.None;
            }

            if (m_currentExistingToolPanels.TryGetValue(tabData, out var visualElement))
            {
                visualElement.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// The control calls this while its tabs are rebuilt, for example when sourceItems is
        /// reassigned.
        /// </summary>
        void ToolTabUnbindItem(TabItem tabItem, int index)
        {
            if (m_ToolTabs.userData is not List<StreamingToolAsset> toolData || toolData.Count == 0)
            {
                return;
            }

            // Uses the current tab index rather than the unbound index, keeping the selected panel
            // visible while tabs are rebuilt; after a tool closes the list is one shorter, so the
            // index is kept within it.
            if (m_currentExistingToolPanels.TryGetValue(toolData[System.Math.Min(m_ToolTabs.value, toolData.Count - 1)], out var visualElement))
            {
                visualElement.style.display = DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// Labels come from the asset list by position, and the tab equal to the control's current
        /// value is marked as selected.
        /// </summary>
        void ToolTabBindItem(TabItem tabItem, int index)
        {
            if (m_ToolTabs.userData is List<StreamingToolAsset> toolData)
            {
                tabItem.label = toolData[index].ToolName;
            }
            tabItem.selected = m_ToolTabs.value == index;
        }

        void OnToolActiveChanged(StreamingToolAsset toolAsset, bool active)
        {
            // The indexer throws if no button was created for this asset in OnToolInitialising.
            ActionButton toolButton = m_toolButtons[toolAsset];
            toolButton.accent = active;
            toolButton.selected = active;
        }
        
        void OnToolInitialising(StreamingToolAsset[] tools)
        {
            // With no tools, only the center list is hidden; the other two lists keep their
            // current style.
            if (tools == null || tools.Length == 0)
            {
                m_ToolScrollListCenter.style.display = DisplayStyle.None;
                return;
            }

            // The content of both lists is aligned to the start of its container.
            m_ToolScrollListTop.contentContainer.style.alignSelf = Align.FlexStart;
            m_ToolScrollListCenter.contentContainer.style.alignSelf = Align.FlexStart;

            foreach (var tool in tools)
            {
                var button = new ActionButton
                {
                    size = Size.L,
                    quiet = true,
                    style =
                    {
                        width = new Length(70, LengthUnit.Pixel),
                        height = new Length(70, LengthUnit.Pixel),
                        borderBottomLeftRadius = new Length(5),
                        borderBottomRightRadius = new Length(5),
                        borderTopLeftRadius = new Length(5),
                        borderTopRightRadius = new Length(5)
                    },
                    tooltip = tool.ToolName
                };
                // The button's built-in icon child is looked up by class-style name and given the
                // tool's icon at 40 by 40 pixels inside the 70-pixel button.
                var toolIcon = button.Q<Icon>(k_ActionButtonIconName);
                toolIcon.image = tool.ToolIcon;
                toolIcon.style.display = DisplayStyle.Flex;
                toolIcon.style.width = 40;
                toolIcon.style.height = 40;
                // Click handling goes to a StreamToolData built for this tool; the button also
                // keeps it in userData.
                var toolData = new StreamToolData(tool);
                button.userData = toolData;
                button.clicked += toolData.OnButtonPress;

                m_toolButtons ??= new Dictionary<StreamingToolAsset, ActionButton>();
                m_toolButtons.Add(tool, button);

                // ParentList chooses the list by name. A name that matches none of the three (for
                // example, an empty string) reaches the default branch: the button stays
                // registered in m_toolButtons but is never added to a list.
                switch (tool.ParentList)
                {
                    case k_ToolScrollListTopName:
                        m_ToolScrollListTop.Add(button);
                        break;
                    case k_ToolScrollListCenterName:
                        m_ToolScrollListCenter.Add(button);
                        break;
                    case k_ToolScrollListTransformName:
                        m_ToolScrollListTransform.Add(button);
                        break;
                    default:
                        continue;
                }
            }
        }

    }
}
