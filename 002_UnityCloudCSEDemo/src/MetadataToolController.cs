/*
 * Gives the metadata panel the layout service's current selection. Its open/close overrides simply
 * raise the base class's events for any subscribers.
 */
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    public class MetadataToolController : StreamToolControllerBase
    {
        LayoutService m_LayoutService;

        public PlaceableObject SelectedPlaceableObject => m_LayoutService.SelectedObject;

        void Awake()
        {
            // Cached in Awake; SelectedPlaceableObject depends on it and can't be read before this
            // runs.
            m_LayoutService = ProjectContext.Instance.LayoutService;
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
