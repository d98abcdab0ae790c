using System;
using System.Threading.Tasks;
using RuntimeGizmos;
using Unity.Cloud.Assets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Service responsible for managing layouts and placeable objects.
    /// </summary>
    public class LayoutService : MonoBehaviour
    {
        private const string k_PlayerActionMapName = "Player";
        private const string k_SelectObjectActionName = "SelectObject";
        private const string k_DeleteObjectActionName = "DeleteObject";

        [Tooltip("The input action asset containing input actions for the player.")]
        [SerializeField]
        private InputActionAsset inputActionAsset;

        public event Action<Layout> OnLayoutChange;
        bool m_ShouldSelectObject;

        Vector2 m_SelecObjectActionStartPosition;
        Vector2 m_SelecObjectActionEndPosition;

        AppStateService m_AppStateService;
        AssetService m_AssetService;
        InputAction m_SelectObjectAction;
        InputAction m_DeleteObjectAction;
        TransformGizmo m_TransformGizmo;
        OrbitCamera m_OrbitCamera;
        Camera m_MainCamera;
        public Layout Current { get; private set; }
        public PlaceableObject SelectedObject { get; private set; }

        public void Initialize(AssetService assetService, AppStateService appStateService)
        {
            m_MainCamera = Camera.main;
            if (m_MainCamera != null)
            {
                m_OrbitCamera = m_MainCamera.GetComponent<OrbitCamera>();
                m_TransformGizmo = m_MainCamera.GetComponent<TransformGizmo>();
            }

            m_AppStateService = appStateService;
            m_AssetService = assetService;

            InputActionMap map = inputActionAsset.FindActionMap(k_PlayerActionMapName);
            m_SelectObjectAction = map.FindAction(k_SelectObjectActionName);

            // Stores the press position so a drag can be told apart from a click.
            m_SelectObjectAction.started += _ => m_SelecObjectActionStartPosition = Input.mousePosition;
            m_SelectObjectAction.canceled += _ =>
            {
                m_SelecObjectActionEndPosition = Input.mousePosition;
                // Only a release within 20 pixels of the press counts as a click; orbit drags
                // longer than that do not select.
                if (Vector2.Distance(m_SelecObjectActionStartPosition, m_SelecObjectActionEndPosition) < 20)
                {
                    // Selection is deferred to Update by setting a flag instead of raycasting
                    // inside the input callback.
                    m_ShouldSelectObject = true;
                }
            };
            m_SelectObjectAction.Enable();

            m_DeleteObjectAction = map.FindAction(k_DeleteObjectActionName);
            m_DeleteObjectAction.started += _ =>
            {
                // Do not delete an object if UGUI is in control
                if (EventSystem.current.currentSelectedGameObject != null)
                {
                    return;
                }

                if (Dialog.IsAcceptingInput)
                {
                    return;
                }

                if (SelectedObject == null)
                {
                    return;
                }

                // The gizmo is detached before removal so it does not keep a target that may be
                // moved away.
                m_TransformGizmo.SetOverrideTarget(null);
                Current.RemovePlaceableObject(SelectedObject);
                SelectedObject = null;
            };
            m_DeleteObjectAction.Enable();
        }

        void Update()
        {
            if (Current == null)
            {
                return;
            }

            if (m_ShouldSelectObject)
            {
                SelectObjectFromScene();
                m_ShouldSelectObject = false;
            }

            // Synchronize the transforms of placeable objects with their actual positions, rotations, and scales
            foreach (PlaceableObject po in Current.PlaceableObjects)
            {
                // Runs every frame for every object, hidden or shown, to copy the scene transform
                // into the stored values.
                po.SynchronizeTransform();
            }
        }

        void OnDestroy()
        {
            CloseLayout();
            // The input action asset outlives this service.
            m_SelectObjectAction?.Disable();
            m_DeleteObjectAction?.Disable();
        }

        /// <summary>
        /// Updates the layout. Usually called on project opening or when saving or discarding changes
        /// </summary>
        /// <param name="layout">The layout to update.</param>
        /// <param name="refreshAssets">Whether to refresh assets.</param>
        public void UpdateLayout(Layout layout, bool refreshAssets = true)
        {
            Current = layout;
            // Reconstruct is async void, so the camera move and the change event below happen
            // before the assets finish streaming.
            Current.Reconstruct(refreshAssets);
            m_OrbitCamera.SetPosition(Current.DefaultCameraPosition, Current.DefaultCameraRotation);
            OnLayoutChange?.Invoke(Current);
        }

        /// <summary>
        /// Closes the current layout. Usually called on project closing or when loading new project
        /// </summary>
        public void CloseLayout()
        {
            Current?.Destroy();
        }

        /// <summary>
        /// Creates a new layout for the intial asset.
        /// </summary>
        /// <param name="initialAsset">The initial asset for the layout.</param>
        public void CreateEmptyLayout(IAsset initialAsset)
        {
            Current = new Layout(initialAsset);
            OnLayoutChange?.Invoke(Current);
        }

        /// <summary>
        /// Asynchronously saves the current layout.
        /// </summary>
        public async Task SaveLayout()
        {
            await m_AssetService.SaveLayout(Current);
        }

        /// <summary>
        /// Asynchronously saves the current layout as a new asset.
        /// </summary>
        /// <param name="newName">The new name for the asset.</param>
        public async Task SaveLayoutAsAsync(string newName)
        {
            // Save As for the intial asset (aka the main model) is not supported so we need to create a new asset (composite if needed)
            if (Current.Asset == null)
            {
                Layout layout = Current;
                layout.Asset = Current.InitialAsset.Asset;
                try
                {
                    // The saved layout carries its new asset and name.
                    if (await m_AssetService.SaveNewLayout(layout, newName) != null)
                    {
                        OnLayoutChange?.Invoke(layout);
                    }
                }
                finally
                {
                    // The initial model only lends its project to the new asset; when none was
                    // created the layout keeps no asset, so a later save cannot target the model.
                    if (layout.Asset == layout.InitialAsset.Asset)
                    {
                        layout.Asset = null;
                    }
                }
            }
            else
            {
                Layout newLayout = await m_AssetService.SaveNewLayout(Current, newName);
                // Reload as new layout
                if (newLayout != null)
                {
                    // refreshAssets is false because the objects are already streamed; only the
                    // root and camera are rebuilt.
                    UpdateLayout(newLayout, false);
                }
            }
        }

        /// <summary>
        /// Selects an object from the scene based on player input.
        /// </summary>
        private void SelectObjectFromScene()
        {
            // Don't select object in the scene if we are over an UGUI element
            if (EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            if (Current == null)
            {
                return;
            }

            if (m_AppStateService.CurrentAppState != AppStateService.AppState.Streaming)
            {
                return;
            }


            // Remove outline and closing bracket of the selected object
            foreach (var po in Current.PlaceableObjects)
            {
                po.ToggleSelection(false);
            }

            SelectedObject = null;
            m_TransformGizmo.SetOverrideTarget(null);


            var cameraRay = m_MainCamera.ScreenPointToRay(Input.mousePosition);
            // The ray hits any collider, but only a hit on a placeable object's own GameObject
            // selects it; a child collider hit selects nothing.
            bool hit = Physics.Raycast(cameraRay, out var hitInfo);
            // Unselect
            if (!hit)
            {
                return;
            }

            var objectHit = hitInfo.collider.gameObject;
            // try to select an object from the layout placableObject
            foreach (var po in Current.PlaceableObjects)
            {
                if (po.GameObject == objectHit)
                {
                    po.ToggleSelection(true);
                    SelectedObject = po;
                    m_TransformGizmo.SetOverrideTarget(po.Transform);
                }
            }
        }

        /// <summary>
        /// Selects a placeable object within the current layout.
        /// </summary>
        /// <param name="target">The target placeable object to select.</param>
        public void SelectPlaceableObject(PlaceableObject target)
        {
            if (Current == null)
            {
                return;
            }

            var placeable = Current.PlaceableObjects;
            // Remove outline and closing bracket of the selected object
            foreach (var po in placeable)
            {
                po.ToggleSelection(false);
            }

            // Try to select an object from the layout placableObject
            foreach (var po in placeable)
            {
                // Matching is by GUID, so it works even when the target instance is not the one in
                // the list.
                if (po.GUID == target.GUID)
                {
                    po.ToggleSelection(true);
                    SelectedObject = po;
                    m_TransformGizmo.SetOverrideTarget(po.Transform);
                }
            }

            // Selecting an object marks the layout dirty, though nothing in the arrangement
            // changes.
            Current.IsDirty = true;
        }

        /// <summary>
        /// Deselects the currently selected placeable object.
        /// </summary>
        public void DeselectObject()
        {
            if (SelectedObject == null)
            {
                return;
            }

            SelectedObject.ToggleSelection(false);
            SelectedObject = null;
            m_TransformGizmo.SetOverrideTarget(null);
        }

        /// <summary>
        /// Sets the default camera position and rotation of the current layout.
        /// </summary>
        public void SetLayoutDefaultCamera()
        {
            var position = m_MainCamera.transform.position;
            // Rotation is stored as Euler angles, the same form SetPosition receives when the
            // layout is restored.
            var eulerAngle = m_MainCamera.transform.rotation.eulerAngles;
            Current.DefaultCameraPosition = position;
            Current.DefaultCameraRotation = eulerAngle;
            Logger.Log($"Set default camera position to {position} and rotation to {eulerAngle}");
        }
    }
}
