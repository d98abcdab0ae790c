using System;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Runtime.AssetManager;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;
using MathExtensions = Unity.Cloud.HighPrecision.Runtime.MathExtensions;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Represents the initial asset used to construct a layout and all its additional object.
    /// </summary>
    [Serializable]
    public class InitialAsset
    {
        private const string k_StreamableTag = "Streamable";
        public Bounds Bounds { get; private set; }
        public IStage Stage { get; private set; }
        public IAsset Asset { get; private set; }

        public string Name;
        public string AssetID;

        IModelStream m_ModelStream;
        GameObject m_MeshColliderObject;

        /// <summary>
        /// Initializes the InitialAsset with the specified asset.
        /// </summary>
        /// <param name="asset">The asset to initialize the InitialAsset with.</param>
        public void Initialize(IAsset asset)
        {
            Name = asset.Name;
            Asset = asset;

            AssetID = asset.Descriptor.AssetId.ToString();
            // A material factory override is applied only when one is set; otherwise the default
            // streamer settings are used.
            if (ProjectContext.Instance.overrideDefaultMaterialFactory != null)
            {
                var dataStreamerSettings =
                    DataStreamerSettingsBuilder.CreateDefaultBuilder()
                        .SetMaterialFactory(ProjectContext.Instance.overrideDefaultMaterialFactory).Build();

                // Every Initialize opens a new stage; Reconstruct can call this again on the same
                // instance.
                Stage = PlatformServices.DataStreamer.Open(dataStreamerSettings);
            }
            else
            {
                Stage = PlatformServices.DataStreamer.Open(
                    DataStreamerSettingsBuilder.CreateDefaultBuilder().Build());
            }

            Logger.Log("Stage created");

            // Streaming starts before the camera observer is added, and StreamModel runs async
            // void, so Bounds stays default until world bounds return.
            StreamModel(asset);

            // If using a standard RenderPipeline, then we need a simple camera observer that streams around the main camera.
            Stage.Observers.Add(StageObserverFactory.CreateCameraObserver(Camera.main));
            Logger.Log("Camera observer added");

            // The collider object is only rotated here; Destroy removes it.
            m_MeshColliderObject = new GameObject(Name + "_Collider")
            {
                transform =
                {
                      // Due to different coordinate systems, the object is turned 180 degrees around the y axis.
                    rotation = Quaternion.Euler(Vector3.up * 180f)
                }
            };
        }

        /// <summary>
        /// Streams the model of the specified asset to the stage.
        /// </summary>
        /// <param name="asset">The asset containing the model to be streamed.</param>
        public async void StreamModel(IAsset asset)
        {
            // Enqueue and Dequeue must stay paired, or ProgressManager.IsBusy stays true; an
            // exception still reaches the Dequeue.
            ProgressManager.Enqueue();

            try
            {
                var httpClient = ProjectContext.Instance.IsGuest
                    ? PlatformServices.ServiceAccountServiceHttpClient
                    : PlatformServices.AuthenticatedServiceHttpClient;

                Logger.Log($"Adding streamable model from asset {asset.Name}");
                m_ModelStream = Stage.Models.Add(configurator => configurator.FromAsset(asset, httpClient));

                // Bounds is replaced only after this await completes, so code reading Bounds earlier
                // gets the previous or default value.
                DoubleBounds worldBounds = await Stage.GetWorldBoundsAsync();
                // Listeners are keyed by the asset id string and receive the stream's transform; by now
                // the streaming scene, loaded with the layout, holds the TransformController listening.
                TransformController.ModelAdded?.Invoke(asset.Descriptor.AssetId.ToString(), m_ModelStream.Transform);

                // World bounds are double precision and narrowed to float vectors for Unity's Bounds.
                Bounds = new Bounds(worldBounds.Center.ToVector3(), worldBounds.Size.ToVector3());
                Debug.Log("World Bounds: " + Bounds);
            }
            finally
            {
                ProgressManager.Dequeue();
            }
        }

        /// <summary>
        /// Destroys the initial asset and its associated objects.
        /// </summary>
        public void Destroy()
        {
            if (m_ModelStream != null)
            {
                Stage.Models.Remove(m_ModelStream);
            }

            if (m_MeshColliderObject != null)
            {
                UnityEngine.Object.Destroy(m_MeshColliderObject);
            }

            // This closes the shared data streamer itself, not only the stage opened for this
            // asset.
            PlatformServices.DataStreamer.Close();
        }
    }
}
