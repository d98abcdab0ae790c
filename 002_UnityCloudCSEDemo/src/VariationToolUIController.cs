/*
 * Shows one button per variation of the selected object and applies the chosen variation through
 * VariationToolController. InitialiseUI caches named elements of the tool panel and hooks the
 * controller's opened and closed callbacks, which rebuild or clear the buttons; DisposeUI removes
 * those hooks. Every frame, Update compares the selected transform with the last one seen and
 * rebuilds the buttons only when it has changed. Update reads the controller cached by
 * InitialiseUI, so it depends on that call having happened.
 */
using Unity.AppUI.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Controls the user interface for the Variation Tool, allowing users to switch between different variations of a selected object.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class VariationToolUIController : StreamToolUIBase
    {
        /// <summary>
        /// Element names in the panel asset, plus the locale key for the heading text.
        /// </summary>
        const string k_VariationButtonContainerName = "VariationButtonContainer";
        const string k_SelectedObjectTextName = "SelectedObjectText";
        const string k_SelectedObjectLocaleKey = "SelectedObject";
        const string k_NameLabelName = "NameLabel";
        VisualElement m_VariationButtonContainer;
        Text m_SelectedObjectText;
        Label m_NameLabel; 
        VariationToolController m_VariationController;
        LocaleService m_LocaleService;
        Transform m_CurrentTransform;
        Transform m_LastSelectedTransform;

        public override void InitialiseUI(VisualElement parent, GameObject controller)
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_VariationController = controller.GetComponent<VariationToolController>();
            m_VariationButtonContainer = parent.Q<VisualElement>(k_VariationButtonContainerName);
            m_SelectedObjectText = parent.Q<Text>(k_SelectedObjectTextName);
            m_SelectedObjectText.text = m_LocaleService.GetString(k_SelectedObjectLocaleKey);
            m_NameLabel = parent.Q<Label>(k_NameLabelName);

            // Controller is the base-class field; if the component is missing, no callbacks are
            // hooked and DisposeUI later returns early.
            if (!controller.TryGetComponent(out Controller))
            {
                return;
            }
            Controller.onToolOpened += UpdateVariationButtons;
            // Clear is passed as a method group; the matching removal in DisposeUI works because
            // delegates for the same method on the same target compare equal.
            Controller.onToolClosed += m_VariationButtonContainer.Clear;
        }

        void Update()
        {
            var currentTransform = m_VariationController.SelectedObjectTransform;

            // This is a reference comparison, so a change from a selection to no selection (null)
            // also rebuilds the buttons.
            if (m_LastSelectedTransform == currentTransform)
            {
                return; // No change in selection
            }
            
            m_LastSelectedTransform = currentTransform;
            UpdateVariationButtons();
        }

        void UpdateVariationButtons()
        {
            m_VariationButtonContainer.Clear();
            var variations = m_VariationController.SelectedObjectVariationCount;
            // With at least one variation a selection exists, so its transform is expected to be
            // set; the selected object's name is shown.
            m_NameLabel.text = variations > 0 ? m_VariationController.SelectedObjectTransform.name : "No object selected";
            for (int i = 0; i < variations; i++)
            {
                // A for loop shares one variable across iterations, so each lambda captures this
                // copy instead. With three variations, the buttons call SetVariation(0), (1) and
                // (2).
                var index = i;
                // The label uses the zero-based index, matching the value passed to SetVariation.
                var variationButton = new ActionButton(() => m_VariationController.SetVariation(index))
                {
                    label = $"Variation {i}"
                };
                variationButton.AddToClassList("Button");
                variationButton.AddToClassList("Button:hover");
                variationButton.style.marginBottom = 10;
                variationButton.style.display = DisplayStyle.Flex;
                m_VariationButtonContainer.Add(variationButton);
            }
        }

        public override void DisposeUI()
        {
            if (!Controller)
            {
                return;
            }

            // These removals mirror the subscriptions made in InitialiseUI.
            Controller.onToolOpened -= UpdateVariationButtons;
            Controller.onToolClosed -= m_VariationButtonContainer.Clear;
        }
    }
}
