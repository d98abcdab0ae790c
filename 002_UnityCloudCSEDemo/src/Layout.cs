using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Cloud.Assets;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Represents a layout containing an initial asset and additional placeable objects.
    /// </summary>
    [Serializable]
    public class Layout
    {
        private const string k_RemovingWhileLoadingName = "RemovingWhileLoading";
        private const string k_RemoveAssetName = "RemoveAsset";
        private const string k_LayoutRootGameObjectName = "LayoutRoot";
        public string Name;
        public string OrganizationID;
        public Vector3 DefaultCameraPosition;
        public Vector3 DefaultCameraRotation;

        public InitialAsset InitialAsset;
        public List<PlaceableObject> PlaceableObjects;
        readonly Stack<PlaceableObject> m_HiddenObjectsStack = new();

        /// <summary>
        /// Removed objects are parked at this far-off position rather than destroyed, so they can
        /// be restored.
        /// </summary>
        readonly Vector3 m_HiddenPosition = new Vector3(10000, 10000, 10000);


        OrbitCamera m_OrbitCamera;

        Transform m_LayoutRoot;

        /// <summary>
        /// Gets or sets a value indicating whether the layout has unsaved changes.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Gets or sets the asset associated with the layout.
        /// </summary>
        public IAsset Asset { get; set; }

        /// <summary>
        /// Used when a layout is read from JSON, so the undo stack and hidden position above are set.
        /// </summary>
        Layout() { }

        /// <summary>
        /// Order matters: the initial asset begins streaming, then the camera and layout root are
        /// looked up, so RecalculateBounds uses still-default initial bounds.
        /// </summary>
        public Layout(IAsset initialAsset)
        {
            OrganizationID = initialAsset.Descriptor.OrganizationId.ToString();
            Name = initialAsset.Name;
            InitialAsset = new InitialAsset();
            InitialAsset.Initialize(initialAsset);
            PlaceableObjects = new List<PlaceableObject>();
            m_OrbitCamera = Camera.main?.GetComponent<OrbitCamera>();
            m_LayoutRoot = new GameObject(k_LayoutRootGameObjectName).transform;
            // This dereferences m_OrbitCamera, so the main camera must carry an OrbitCamera
            // component.
            RecalculateBounds();
        }
        /// <summary>
        /// Destroys the layout.
        /// </summary>
        public void Destroy()
        {
            InitialAsset.Destroy();
            foreach (var placeableObject in PlaceableObjects)
            {
                UnityEngine.Object.Destroy(placeableObject.GameObject);
            }

            // The cached models are among the objects destroyed above.
            PlaceableObject.CachedMesh.Clear();

            if (m_LayoutRoot)
            {
                UnityEngine.Object.Destroy(m_LayoutRoot.gameObject);
            }
        }

        /// <summary>
        /// Adds a placeable object to the layout.
        /// </summary>
        /// <param name="asset">The asset associated with the placeable object.</param>
        public async void AddPlaceableObject(IAsset asset)
        {
            var newPlaceableObject = new PlaceableObject();
            // Initialize takes the layout root; a null GameObject afterwards is treated as a load
            // failure, and nothing is added.
            await newPlaceableObject.Initialize(asset, m_LayoutRoot);
            if (newPlaceableObject.GameObject)
            {
                // A model cloned from the cache takes the rendering state of the cached object, which
                // may have been hidden or removed.
                SetGameObjectRenderingEnabled(newPlaceableObject.GameObject, newPlaceableObject.Visible);
                newPlaceableObject.GameObject.transform.SetParent(m_LayoutRoot);
                PlaceableObjects.Add(newPlaceableObject);

                m_OrbitCamera.EncapsulateBounds(newPlaceableObject.Bounds);

                Debug.Log($"Loaded asset {asset.Name} {newPlaceableObject.GameObject.name}");
                IsDirty = true;
            }
            else
            {
                Debug.LogError($"Failed to load asset {asset.Name}");
            }
        }

        /// <summary>
        /// Removes a placeable object from the layout.
        /// </summary>
        /// <param name="placeableObject">The placeable object to remove.</param>
        public void RemovePlaceableObject(PlaceableObject placeableObject)
        {
            // Removal is refused while any stream is in progress, shown by the enqueued count.
            if (ProgressManager.IsBusy)
            {
                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString(k_RemovingWhileLoadingName));
                return;
            }

            Dialog.DisplayConfirmation(ProjectContext.Instance.LocaleService.GetString(k_RemoveAssetName), result =>
            {
                if (!result)
                {
                    return;
                }

                // The removed object leaves the list and is kept on m_HiddenObjectsStack for undo.
                PlaceableObjects.Remove(placeableObject);
                m_HiddenObjectsStack.Push(placeableObject);

                // Move the object far away to prevent a bug where Streamed Models would get a one frame mesh collider near the origin to render themself
                placeableObject.GameObject.transform.position = m_HiddenPosition;
                // Set the rendering to disabled for now, as the MeshRenderer take one frame to be removed from the scene
                SetGameObjectRenderingEnabled(placeableObject.GameObject,false);
                RecalculateBounds();
                IsDirty = true;
            });
        }

        /// <summary>
        /// Duplicates a placeable object in the layout.
        /// </summary>
        /// <param name="original">The original placeable object to duplicate.</param>
        public async Task DuplicatePlaceableObject(PlaceableObject original)
        {
            var duplicate = new PlaceableObject();
            // The duplicate joins the list before its await finishes, so Update may synchronize a
            // half-initialized object.
            PlaceableObjects.Add(duplicate);
            duplicate.ActiveVarationIndex = original.ActiveVarationIndex;
            await duplicate.Initialize(original.Asset, m_LayoutRoot);
            // A duplicate whose model failed to load leaves the list again.
            if (!duplicate.GameObject)
            {
                PlaceableObjects.Remove(duplicate);
                return;
            }

            SetGameObjectRenderingEnabled(duplicate.GameObject, duplicate.Visible);
            // Offsets the copy 0.1 units along x so it does not sit exactly on top of the
            // original.
            duplicate.Transform.position = original.Transform.position + new Vector3(0.1f, 0.0f, 0.0f);
            duplicate.Transform.rotation = original.Transform.rotation;
            duplicate.Transform.localScale = original.Transform.localScale;
            ProjectContext.Instance.LayoutService.SelectPlaceableObject(duplicate);
            IsDirty = true;
        }

        /// <summary>
        /// Hides a placeable object within the layout by disabling its visibility.
        /// </summary>
        /// <param name="placeableObject">The placeable object to hide.</param>
        public void HidePlaceableObject(PlaceableObject placeableObject)
        {
            placeableObject.Visible = false;
            SetGameObjectRenderingEnabled(placeableObject.GameObject, false);
            RecalculateBounds();
            IsDirty = true;
        }

        /// <summary>
        /// Shows a placeable object within the layout by making it visible.
        /// </summary>
        /// <param name="placeableObject">The placeable object to show.</param>
        public void ShowPlaceableObject(PlaceableObject placeableObject)
        {
            placeableObject.Visible = true;
            SetGameObjectRenderingEnabled(placeableObject.GameObject, true);
            // The raw bounds are encapsulated before the full recalculation, which resets them
            // anyway.
            m_OrbitCamera.EncapsulateBounds(placeableObject.Bounds);
            RecalculateBounds();
            IsDirty = true;
        }

        /// <summary>
        /// Undoes the last removal of a placeable object in the layout.
        /// </summary>
        public void UndoRemovePlaceableObject()
        {
            if (m_HiddenObjectsStack.Count > 0)
            {
                var lastRemovedObject = m_HiddenObjectsStack.Pop();
                PlaceableObjects.Add(lastRemovedObject);

                // Reset the old position to restore placement; Position kept the last synchronized
                // one when the object left the list.
                lastRemovedObject.GameObject.transform.position = lastRemovedObject.Position;
                SetGameObjectRenderingEnabled(lastRemovedObject.GameObject, true);
                m_OrbitCamera.EncapsulateBounds(lastRemovedObject.Bounds);
                Debug.Log($"Restored asset {lastRemovedObject.Name}");
                RecalculateBounds();
                IsDirty = true;
            }
            else
            {
                Debug.LogWarning("No objects to undo.");
            }
        }

        /// <summary>
        /// Sets the rendering state of a game object within the layout.
        /// </summary>
        /// <param name="gameObject">The game object whose rendering state to set.</param>
        /// <param name="enabled">Whether rendering should be enabled.</param>
        private void SetGameObjectRenderingEnabled(GameObject gameObject, bool enabled)
        {
            // Passing true includes inactive children, so renderers under disabled objects are
            // toggled as well.
            var newRenderers = gameObject.GetComponentsInChildren<Renderer>(true);
            foreach (var newRenderer in newRenderers)
            {
                newRenderer.enabled = enabled;
            }

            var newColliders = gameObject.GetComponentsInChildren<Collider>(true);
            foreach (var newCollider in newColliders)
            {
                newCollider.enabled = enabled;
            }
        }

        /// <summary>
        /// Recalculates the bounds of the layout.
        /// </summary>
        public void RecalculateBounds()
        {
            // Bounds are rebuilt from scratch: the initial asset, then each object's local bounds
            // shifted by its position, for example center (0,1,0) at position (5,0,0) gives
            // (5,1,0).
            Debug.Log($"OrbitCamera: {m_OrbitCamera}");
            m_OrbitCamera.ResetBounds();
            m_OrbitCamera.EncapsulateBounds(InitialAsset.Bounds);
            foreach (var po in PlaceableObjects)
            {
                if (po == null)
                    continue;
                var newBounds = po.Bounds;
                if (po.Transform != null)
                    newBounds.center += po.Transform.position;
                m_OrbitCamera.EncapsulateBounds(newBounds);
            }
        }

        /// <summary>
        /// Reconstructs the layout with the option to refresh assets.
        /// </summary>
        /// <param name="refreshAssets">Whether to refresh assets.</param>
        public async void Reconstruct(bool refreshAssets)
        {
            // Reconstruct creates a new layout root each time without destroying any previous one.
            m_OrbitCamera = Camera.main?.GetComponent<OrbitCamera>();
            m_LayoutRoot = new GameObject(k_LayoutRootGameObjectName).transform;
            // Without refresh, the objects keep their data but are never re-initialized against
            // the new root.
            if (!refreshAssets) return;
            var assets = await ProjectContext.Instance.AssetService.GetAllAssets();
            // Sorting PlaceableObjects list by Name
            PlaceableObjects.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            // Clear CachedMesh when starting reconstruct
            PlaceableObject.CachedMesh.Clear();
            // Now reconstruct the layout
            foreach (IAsset asset in assets)
            {
                if (asset.Descriptor.AssetId.ToString() == InitialAsset.AssetID)
                {
                    InitialAsset.Initialize(asset);
                    Logger.Log("Initialized initial asset " + asset.Name);
                }

                // Several placeable objects can share one asset id, and each one is initialized
                // from the same asset.
                foreach (var placeableObject in PlaceableObjects.Where(po => po.AssetID == asset.Descriptor.AssetId.ToString()))
                {
                    await placeableObject.Initialize(asset, m_LayoutRoot);
                    Logger.Log("Initialized placeable object " + asset.Name);
                    // An object whose model failed to load keeps its saved data but has nothing to
                    // show.
                    if (placeableObject.GameObject)
                    {
                        SetGameObjectRenderingEnabled(placeableObject.GameObject, placeableObject.Visible);
                    }
                    IsDirty = true;
                }
            }

            RecalculateBounds();
        }

        /// <summary>
        /// Sets the layout as clean indicating there are no unsaved changes.
        /// </summary>
        public void SetClean()
        {
            IsDirty = false;
        }
    }
}
