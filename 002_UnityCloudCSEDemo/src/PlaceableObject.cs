/*
 * Wraps a cloud asset as an object in the scene. Initialize copies identity fields from the asset,
 * builds a GameObject through LoadGlbAsync, and applies the stored position, rotation, scale and
 * variation. LoadGlbAsync either clones a model already cached under the asset's ID or finds a GLB
 * download URL, then downloads it, imports it with glTFast, fits a BoxCollider to the renderer
 * bounds, switches the materials to a highlight shader and caches the result. Variations are child
 * objects whose names carry "_variant" and a number, and only the chosen index is left active.
 * SynchronizeTransform writes the live transform back into the serialized fields, and
 * ToggleSelection drives the highlight through per-renderer property blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using GLTFast.Materials;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using UnityEngine;
using UnityEngine.Networking;

namespace Unity.Cloud.CSEDemo
{
    [Serializable]
    public class PlaceableObject
    {
        /// <summary>
        /// Resolved once and reused by ToggleSelection for every renderer.
        /// </summary>
        [NonSerialized] readonly int k_IsSelectedId = Shader.PropertyToID("_IsSelected");
        const string k_ConfigurableTag = "Configurable";
        /// <summary>
        /// Assigned to every imported material so that the _IsSelected property can drive the
        /// highlight.
        /// </summary>
        const string k_GltfHighlightShaderName = "Shader Graphs/glTF-pbrSelectHighlight";

        // Serializeable
        public string Name;
        /// <summary>
        /// Overwritten with a fresh value on every Initialize call, so a deserialized object gets a
        /// new ID each time it is initialized.
        /// </summary>
        public string GUID;
        public string AssetID;
        public bool Visible = true;
        public Vector3 Position = Vector3.zero;
        public Vector3 Rotation = Vector3.zero;
        public Vector3 Scale = Vector3.one;
        /// <summary>
        /// While false, Initialize places the object at the camera raycast hit instead of at
        /// Position, then sets this flag so later loads keep the saved position.
        /// </summary>
        public bool PositionIntialized;
        /// <summary>
        /// The variant child left active; Initialize restores it when the model has any variants.
        /// </summary>
        public int ActiveVarationIndex = 0;

        // Not Serializeable
        public string GlbPath { get; private set; }
        public string GlbName { get; private set; }

        public bool IsSelected { get; private set; }
        /// <summary>
        /// One more than the highest variant index found, or 0 when the model has no variants.
        /// </summary>
        public int VariationCount { get; private set; } = 0;

        public IAsset Asset { get; private set; }
        public GameObject GameObject { get; private set; }
        public Transform Transform { get; private set; }
        public Bounds Bounds { get; private set; }

        // Private
        BoxCollider m_Collider;
        Renderer[] m_Renderers;
        MaterialPropertyBlock m_PropertyBlock;
        OrbitCamera m_OrbitCamera;

        // Cache 3d Models
        public static System.Collections.Generic.Dictionary<string, GameObject> CachedMesh = new();

        /// <summary>
        /// Initialize the placeable object, including setting up its GameObject and transform
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="parent"></param>
        public async Task Initialize(IAsset asset, Transform parent)
        {
            // When there is no main camera, m_OrbitCamera stays null and raycast placement is
            // skipped.
            m_OrbitCamera = Camera.main?.GetComponent<OrbitCamera>();
            m_PropertyBlock = new MaterialPropertyBlock();

            Asset = asset;
            AssetID = asset.Descriptor.AssetId.ToString();
            Name = asset.Name;
            GUID = Guid.NewGuid().ToString();

            // Every Enqueue needs a matching Dequeue; if loading throws, the Dequeue below is
            // never reached.
            ProgressManager.Enqueue();

            Logger.Log($"Initializing 3D asset {Name}");
            // LoadGlbAsync returns null on failed download or import; the object then stays
            // without a GameObject.
            GameObject = await LoadGlbAsync();
            if (GameObject == null)
            {
                ProgressManager.Dequeue();
                return;
            }

            Transform = GameObject.transform;
            Transform.SetParent(parent);
            // These are the serialized values; for a new object they are the defaults: origin, no
            // rotation and unit scale.
            Transform.position = Position;
            Transform.rotation = Quaternion.Euler(Rotation);
            Transform.localScale = Scale;

            // update variation
            if (VariationCount > 0)
            {
                // UpdateVariation also flags the current layout as changed.
                UpdateVariation(ActiveVarationIndex);
            }

            if (!PositionIntialized)
            {
                // Without an OrbitCamera the object stays at Position but is still marked as
                // initialized.
                if (m_OrbitCamera != null)
                {
                    // raycast from HUB to find where to initialize
                    Transform.position = await m_OrbitCamera.GetRaycastHitPoint();
                }

                PositionIntialized = true;
            }

            ProgressManager.Dequeue();
        }

        async Task<string> GetGlbPath(IAsset asset)
        {
            string result;
            // Assets tagged Configurable try the source dataset first and fall back to the preview
            // dataset when it holds no GLB.
            if (asset.Tags.Contains(k_ConfigurableTag))
            {
                result = await GetGlb(await asset.GetSourceDatasetAsync());
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }

            result = await GetGlb(await asset.GetPreviewDatasetAsync());
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            // Returns null here; LoadGlbAsync then loads nothing.
            Debug.LogError($"No preview GLB found for asset {asset.Name}");

            return result;
        }

        static async Task<string> GetGlb(IDataset dataset)
        {
            // Returns the first file ending in ".glb" (in any case), so later GLBs in the same
            // dataset are ignored.
            await foreach (var file in dataset.ListFilesAsync(Range.All))
            {
                if (!file.Descriptor.Path.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the URL is returned here; LoadGlbAsync downloads the bytes.
                var result = await file.GetDownloadUrlAsync();
                return result.ToString();
            }
            return null;
        }


        /// <summary>
        /// Downloads the GLB from the dataset and loads into a GameObject
        /// </summary>
        /// <returns></returns>
        public async Task<GameObject> LoadGlbAsync()
        {
            GameObject result;

            // A cache hit rebuilds Bounds from the collider fitted on the first load. For example,
            // a collider of size (2,4,2) centred at (0,2,0) gives extents (1,2,1).
            if (CachedMesh.TryGetValue(AssetID, out var cachedMesh))
            {
                Debug.Log($"Using cached object for {Name}");
                result = GameObject.Instantiate(cachedMesh);
                m_Renderers = result.GetComponentsInChildren<Renderer>(true);
                // Relies on the cached object already having the BoxCollider that the import path
                // adds.
                m_Collider = result.GetComponent<BoxCollider>();
                Bounds = new Bounds
                {
                    center = m_Collider.center,
                    extents = m_Collider.size * 0.5f
                };
            }
            else
            {
                // download glb
                GlbPath = await GetGlbPath(Asset);
                if (GlbPath == null)
                {
                    return null;
                }

                var uri = new Uri(GlbPath);
                // AbsolutePath leaves out the query string, so a URL such as
                // .../models/chair.glb?sig=x yields chair.glb.
                GlbName = System.IO.Path.GetFileName(uri.AbsolutePath);
                var loadBytes = await Utilities.DownloadFile(GlbPath);

                // An empty byte array is treated as a failed download.
                if (loadBytes.Length == 0)
                {
                    Debug.LogError($"Failed to download GLB file for {Name}");
                    return null;
                }

                // now to convert it into a renderable game object
                var gltf = new GltfImport();
                bool success = await gltf.LoadGltfBinary(
                    loadBytes,
                    null, // The URL of the glTF. Used to resolve relative URIs for buffers and images.
                    null, // Import Settings (configurable behavior, see ImportSettings.cs)
                    default
                );

                Debug.Log($"Download glb success: {success}");

                if (success)
                {
                    // The root is named after the asset, and the glTF main scene is instantiated
                    // beneath it.
                    result = new GameObject(Name);
                    var instantiator = new GameObjectInstantiator(gltf, result.transform);
                    await gltf.InstantiateMainSceneAsync(instantiator);
                }
                else
                {
                    Debug.LogError($"Failed to load GLB for {Name}");
                    return null;
                }

                // calculate bounds
                m_Renderers = result.GetComponentsInChildren<Renderer>(true);
                // Starts from the first renderer's bounds, so the origin is enclosed only when a
                // mesh reaches it. Example: one mesh spanning 2..4 on x gives 2..4.
                var bounds = m_Renderers.Length > 0 ? m_Renderers[0].bounds : new Bounds();
                foreach (var meshRenderer in m_Renderers)
                {
                    bounds.Encapsulate(meshRenderer.bounds);
                }

                Bounds = bounds;

                if (m_Collider == null)
                {
                    // A collider is added only when this instance does not have one yet.
                    m_Collider = result.AddComponent<BoxCollider>();
                }

                m_Collider.size = bounds.size;
                // The renderer bounds are in world space while the collider centre is local, so
                // the root position is subtracted. For example, a root at (5,0,0) with a bounds
                // centre of (5,1,0) gives a centre of (0,1,0).
                m_Collider.center = bounds.center - result.transform.position;


                // setup gltf highlight shader
                var gltfHighlightShader = Shader.Find(k_GltfHighlightShaderName);
                foreach (var meshRenderer in m_Renderers)
                {
                    // Changing sharedMaterials alters the material objects themselves, so every
                    // renderer using them is affected, including clones made later from the cache.
                    foreach (var material in meshRenderer.sharedMaterials)
                    {
                        material.shader = gltfHighlightShader;
                    }
                }

                // The cache is written only after the collider and shaders are set up, so clones
                // inherit both.
                CachedMesh[AssetID] = result;
            }

            // Counted on both the cached and the freshly imported path.
            VariationCount = GetVariations(result.transform);
            return result;
        }

        // Unpacks variations from an object.
        void FindVariations(Transform transform, Action<Transform, int> onVariantIndexFound)
        {
            // Passing true includes inactive children, so hidden variants are still found; the
            // root itself is part of the result.
            var children = transform.GetComponentsInChildren<Transform>(true);
            Debug.Log($"Found {children.Length} children");
            foreach (var child in children)
            {
                // Try get suffix
                if (child.gameObject.name.ToLower().Contains("_variant"))
                {
                    var splits = child.gameObject.name.Split('_');
                    // The text after the last underscore is parsed once "Variant" or "variant" is
                    // stripped. "Chair_Variant2" gives 2, and "Chair_variant_3" gives 3. Names
                    // that end without a number fail TryParse and are skipped.
                    if (int.TryParse(splits.Last().Replace("Variant", "").Replace("variant", ""), out var index))
                    {
                        onVariantIndexFound.Invoke(child, index);
                    }
                }
            }
        }

        int GetVariations(Transform transform)
        {
            var result = 0;
            FindVariations(transform, (_, index) =>
            {
                // For example, variants numbered 0 and 2 give a count of 3.
                result = Mathf.Max(result, index + 1);
                Debug.Log($"Found variant {index}");
            });
            return result;
        }

        int GetActiveVariationIndex(Transform transform)
        {
            var result = 0;
            // When several variants are active, the last one in traversal order wins; when none is
            // active the result is 0.
            FindVariations(transform, (child, index) =>
            {
                if (child.gameObject.activeSelf)
                {
                    result = index;
                }
            });

            return result;
        }


        public void UpdateVariation(int variationIndex)
        {
            // Only indices greater than VariationCount leave the state unchanged.
            if (variationIndex > VariationCount)
            {
                return;
            }

            // Uses Transform, so the GameObject must already be loaded.
            FindVariations(Transform, (child, index) =>
            {
                child.gameObject.SetActive(index == variationIndex);
            });

            ActiveVarationIndex = variationIndex;
            // Flags the current layout as changed.
            ProjectContext.Instance.LayoutService.Current.IsDirty = true;
        }


        public void SynchronizeTransform()
        {
            // Unity's overloaded bool check is also false for a destroyed Transform.
            if (!Transform)
            {
                return;
            }

            Position = Transform.position;
            // eulerAngles returns angles from 0 to 360, which Quaternion.Euler in Initialize turns
            // back into the same rotation.
            Rotation = Transform.rotation.eulerAngles;
            Scale = Transform.localScale;
        }

        public void ToggleSelection(bool isSelected)
        {
            if (!GameObject || !Transform)
            {
                // object is destroyed so can't select
                return;
            }

            if (isSelected == IsSelected)
            {
                // already in state
                return;
            }

            IsSelected = isSelected;
            foreach (var meshRenderer in m_Renderers)
            {
                // The existing block is read first so that other per-renderer overrides are kept;
                // the shader receives 1 for selected and 0 otherwise.
                meshRenderer.GetPropertyBlock(m_PropertyBlock);
                m_PropertyBlock.SetFloat(k_IsSelectedId, isSelected ? 1f : 0f);
                meshRenderer.SetPropertyBlock(m_PropertyBlock);
            }
        }
    }
}
