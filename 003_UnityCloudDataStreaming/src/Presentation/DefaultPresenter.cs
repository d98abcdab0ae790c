/*
 * Builds a scene hierarchy for streamed content that survives scene loads: a root object
 * registered with StreamingRegistry, with one child for idle pooled renderers and one for model
 * roots in use. Each model made here takes renderers from the shared RendererPool and is parented
 * under the in-use branch. The pool reports released renderers through OnDestroyObject, which
 * moves them under the idle branch and queues them. Update then drains that queue back into the
 * pool. Dispose unregisters the root, destroys every tracked model and the hierarchy, then
 * disposes the pool.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;
using System.Collections.Generic;
using UnityEngine;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Presentation
{
    sealed class DefaultPresenter : IPresenter, IDisposable
    {
        public const string HierarchyParentName = "3D Data Streaming (Dynamic)";
        public const string AvailableGameObjects = "Available Game Objects";
        public const string InUseGameObjects = "In Use Game Objects";

        /// <summary>
        /// Static, so it is shared by all presenters. DisplayHierarchy sets it, and each new root
        /// takes its value in the constructor.
        /// </summary>
        public static bool HierarchyVisible { get; private set; }

        readonly RendererPool m_RendererPool;
        readonly Transform m_Root;
        readonly Transform m_AvailableGameObjects;
        readonly Transform m_InUseGameObjects;
        readonly List<DefaultPresenterModel> m_Models = new();
        readonly Queue<GOBaseRenderer> m_ReleaseQueue = new();
        bool m_Disposed;

        public ITransformValuesAccessor Transform { get; }

        public DefaultPresenter()
        {
            // Counters are reset each time a presenter is constructed.
            ProfilerCounter.ResetAll();

            var root = new GameObject(HierarchyParentName);
            // The root persists across scene loads. Registering it lets the static
            // DisplayHierarchy reach roots from every presenter.
            UnityEngine.Object.DontDestroyOnLoad(root);
            StreamingRegistry.AddRoot(root);
            root.DisplayGameObject(HierarchyVisible);
            m_Root = root.transform;

            // Both child containers get identity local transforms, so only the root's own
            // transform affects their children.
            m_AvailableGameObjects = new GameObject(AvailableGameObjects).transform;
            m_AvailableGameObjects.parent = m_Root;
            m_AvailableGameObjects.localPosition = Vector3.zero;
            m_AvailableGameObjects.localRotation = Quaternion.identity;
            m_AvailableGameObjects.localScale = Vector3.one;

            m_InUseGameObjects = new GameObject(InUseGameObjects).transform;
            m_InUseGameObjects.parent = m_Root;
            m_InUseGameObjects.localPosition = Vector3.zero;
            m_InUseGameObjects.localRotation = Quaternion.identity;
            m_InUseGameObjects.localScale = Vector3.one;

            // Idle pool objects live under the available branch. The pool calls OnDestroyObject
            // when it gives a renderer back.
            m_RendererPool = new RendererPool(
                m_AvailableGameObjects,
                OnDestroyObject
            );
            
            // Reads and writes go straight to the root transform, so moving it moves every model
            // at once.
            Transform =  new TransformValuesAccessor(
                () => TransformValues.FromTransform(m_Root.transform),
                SetRootTransform
            );
        }
        
        IPresenterModel IPresenter.CreateModel(int unityLayer)
        {
            return CreateModel(unityLayer);
        }

        public DefaultPresenterModel CreateModel(int unityLayer)
        {
            var model = new DefaultPresenterModel(
                m_RendererPool,
                unityLayer,
                m_InUseGameObjects
            );
            m_Models.Add(model);
            return model;
        }
        
        /// <summary>
        /// Each model's hierarchy is released to the pool before the list is cleared and the root
        /// destroyed. The null check covers a root that Unity has already destroyed.
        /// </summary>
        private void DestroyHierarchy()
        {
            foreach (var model in m_Models)
            {
                model.Destroy();
            }
            
            m_Models.Clear();
            
            if (m_Root != null)
            {
                DestroyObject(m_Root.gameObject);
            }
        }

        /// <summary>
        /// Destroy is deferred and only valid in play mode. Edit mode needs DestroyImmediate.
        /// </summary>
        static void DestroyObject(UnityEngine.Object obj)
        {
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }

        void IPresenter.DestroyModel(IPresenterModel model)
        {
            // The cast throws InvalidCastException if the model was not created by this presenter
            // type.
            DestroyModel((DefaultPresenterModel)model);
        }

        /// <summary>
        /// Removing the model from the list keeps Dispose from releasing it a second time.
        /// </summary>
        public void DestroyModel(DefaultPresenterModel model)
        {
            m_Models.Remove(model);
            model.DestroyRoot();
        }

        /// <summary>
        /// The renderer is reparented at once, but its return to the pool waits until the next
        /// Update.
        /// </summary>
        void OnDestroyObject(GOBaseRenderer renderer)
        {
            renderer.Parent = m_AvailableGameObjects;
            m_ReleaseQueue.Enqueue(renderer);
        }

        public static void DisplayHierarchy(bool visible)
        {
            HierarchyVisible = visible;

            // Roots whose objects have been destroyed compare equal to null and are skipped.
            foreach (var root in StreamingRegistry.Roots)
            {
                if (root == null)
                {
                    continue;
                }

                root.DisplayGameObject(visible);
            }
        }

        public void Dispose()
        {
            // A second Dispose call does nothing.
            if (m_Disposed)
            {
                return;
            }
            StreamingRegistry.ReleaseRoot(m_Root.gameObject);
            
            DestroyHierarchy();
            
            m_RendererPool.Dispose();
            m_Disposed = true;
        }

        void SetRootTransform(TransformValues transform)
        {
            m_Root.localPosition = transform.Position.ToVector3();
            m_Root.localRotation = transform.Rotation;
            // Scale is a single float applied to all three axes. The high-precision position is
            // converted with ToVector3.
            m_Root.localScale = new Vector3(transform.Scale, transform.Scale, transform.Scale);
        }

        /// <summary>
        /// Update must be called regularly, or renderers released by the pool pile up under the
        /// available branch.
        /// </summary>
        public void Update()
        {
            while (m_ReleaseQueue.Count > 0)
            {
                var renderer = m_ReleaseQueue.Dequeue();
                m_RendererPool.ReleaseObject(renderer);
            }
        }
    }
}
