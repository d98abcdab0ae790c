using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Manages the functionality of the VariationTool.
    /// </summary>
    public class VariationToolController : StreamToolControllerBase
    {
        LayoutService m_LayoutService;

        /// <summary>
        /// Gets the number of variations for the currently selected object.
        /// </summary>
        public int SelectedObjectVariationCount => m_LayoutService.SelectedObject?.VariationCount ?? 0;

        /// <summary>
        /// Gets the Transform of the currently selected object.
        /// </summary>
        public Transform SelectedObjectTransform => m_LayoutService.SelectedObject?.Transform;


        void Awake()
        {
            // Cached in Awake, so ProjectContext must be ready before this component awakes.
            m_LayoutService = ProjectContext.Instance.LayoutService;
        }

        /// <summary>
        /// Sets the variation for the selected object.
        /// </summary>
        /// <param name="index">The variation index to set.</param>
        public void SetVariation(int index)
        {
            // Without a selection, nothing is changed and the layout is not marked dirty.
            if (m_LayoutService.SelectedObject == null)
            {
                return;
            }
            m_LayoutService.SelectedObject.UpdateVariation(index);
            // Marks the layout as changed so the new variation is treated as unsaved.
            m_LayoutService.Current.IsDirty = true;
        }

        public override void OnToolOpened()
        {
            onToolOpened?.Invoke();
        }

        public override void OnToolClosed()
        {
            onToolClosed?.Invoke();
        }
    }
}
