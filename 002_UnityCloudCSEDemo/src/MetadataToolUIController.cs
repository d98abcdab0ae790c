/*
 * Shows the selected PlaceableObject's name, GUID, asset ID, GLB name, bounds and variation count
 * in labels found under the parent. Update checks the controller's selection every frame and
 * rewrites the labels only when the selection changes. With no selection, the name label shows a
 * placeholder and the other labels are cleared. InitialiseUI must run before Update, because it
 * sets the controller that Update reads.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace Unity.Cloud.CSEDemo
{
    public class MetadataToolUIController : StreamToolUIBase
    {
        const string k_MetadataContainerName = "MetadataContainer";
        const string k_NameLabelName = "NameLabel";
        const string k_GuidLabelName = "GUIDLabel";
        const string k_AssetIDLabelName = "AssetIDLabel";
        const string k_GlbPathLabelName = "GLBLabel";
        const string k_BoundsLabelName = "BoundsLabel";
        const string k_VariationCountLabelName = "VariationLabel";

        MetadataToolController m_MetadataController;
        PlaceableObject m_LastSelectedObject;

        VisualElement m_MetadataContainer;
        Label m_NameLabel;
        Label m_GuidLabel;
        Label m_AssetIDLabel;
        Label m_GlbPathLabel;
        Label m_BoundsLabel;
        Label m_VariationCountLabel;

        public override void InitialiseUI(VisualElement parent, GameObject controller)
        {
            // Update reads the selection through this component.
            m_MetadataController = controller.GetComponent<MetadataToolController>();

            m_MetadataContainer = parent.Q<VisualElement>(k_MetadataContainerName);

            m_NameLabel = parent.Q<Label>(k_NameLabelName);
            m_GuidLabel = parent.Q<Label>(k_GuidLabelName);
            m_AssetIDLabel = parent.Q<Label>(k_AssetIDLabelName);
            m_GlbPathLabel = parent.Q<Label>(k_GlbPathLabelName);
            m_BoundsLabel = parent.Q<Label>(k_BoundsLabelName);
            m_VariationCountLabel = parent.Q<Label>(k_VariationCountLabelName);

            // Fills the inherited Controller field. If there is none, no tool events are
            // subscribed, and DisposeUI then returns early.
            if (!controller.TryGetComponent(out Controller))
            {
                return;
            }

            Controller.onToolOpened += OnToolOpened;
            Controller.onToolClosed += OnToolClosed;
        }

        void Update()
        {
            var selectedObject = m_MetadataController.SelectedPlaceableObject;

            // The labels are left alone while the selection is unchanged. Because the field starts
            // as null, labels keep their initial text until something is first selected.
            if (m_LastSelectedObject == selectedObject)
                return;

            m_LastSelectedObject = selectedObject;

            UpdateMetadataDisplay();
        }

        void UpdateMetadataDisplay()
        {
            // Reads the selection again instead of taking it from Update; within one frame both
            // reads give the same object.
            var selectedObject = m_MetadataController.SelectedPlaceableObject;

            if (selectedObject != null)
            {
                Debug.Log("Selected object: " + selectedObject.Name);
                m_NameLabel.text = selectedObject.Name;
                m_GuidLabel.text = selectedObject.GUID;
                m_AssetIDLabel.text = selectedObject.AssetID;
                m_GlbPathLabel.text = selectedObject.GlbName;
                m_BoundsLabel.text = selectedObject.Bounds.ToString();
                m_VariationCountLabel.text = selectedObject.VariationCount.ToString();
            }
            else
            {
                // The placeholder goes in the name label and the other labels are cleared, so no
                // data from the previous object remains.
                m_NameLabel.text = "No object selected";
                m_GuidLabel.text = string.Empty;
                m_AssetIDLabel.text = string.Empty;
                m_GlbPathLabel.text = string.Empty;
                m_BoundsLabel.text = string.Empty;
                m_VariationCountLabel.text = string.Empty;
            }
        }

        public override void DisposeUI()
        {
            if (!Controller)
            {
                // A missing or destroyed Controller never had handlers added, so there is nothing
                // to remove.
                return;
            }

            Controller.onToolOpened -= OnToolOpened;
            Controller.onToolClosed -= OnToolClosed;
        }

        // ReSharper disable Unity.PerformanceAnalysis
        void OnToolOpened()
        {
        }

        // ReSharper disable Unity.PerformanceAnalysis
        void OnToolClosed()
        {
        }
    }
}
