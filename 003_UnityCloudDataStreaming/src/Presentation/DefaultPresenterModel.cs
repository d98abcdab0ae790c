/*
 * Uses one pooled empty renderer as the root of a model and forwards name, local and world
 * transform, and visibility to it. CreateObject attaches child objects to that root, and they take
 * and return renderers through the same pool. Destroy releases the whole hierarchy under the root,
 * while DestroyRoot goes through the pool's model-root release.
 */
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    sealed class DefaultPresenterModel : IPresenterModel, IPresenterNode
    {
        readonly GOBaseRenderer m_RenderObject;
        readonly RendererPool m_RendererPool;

        public string Name
        {
            get => m_RenderObject.Name;
            set => m_RenderObject.Name = value;
        }

        public ITransformValuesAccessor Transform { get; }
        
        public TransformValues LocalTransform
        {
            get => m_RenderObject.TransformValues;
            set => m_RenderObject.TransformValues = value;
        }
        
        public IModelVisibilityAccessor Visibility { get; }
        
        public double4x4 WorldTransform => m_RenderObject.Transform;

        public DefaultPresenterModel(RendererPool rendererPool, int unityLayer, Transform parent)
        {
            m_RendererPool = rendererPool;

            // The root is an Empty object. It is enabled here so the children attached to it can
            // show.
            m_RenderObject = m_RendererPool.GetObject(PresenterObjectType.Empty);
            m_RenderObject.UnityLayer = unityLayer;
            m_RenderObject.Parent = parent;
            m_RenderObject.Enabled = true;
            
            // Going through LocalTransform means the accessor reads and writes the renderer's
            // local values, not its world matrix.
            Transform = new TransformValuesAccessor(
                () => LocalTransform,
                t => LocalTransform = t
            );
            Visibility = new ModelVisibilityAccessor(m_RenderObject);
        }

        IPresenterObject IPresenterNode.CreateObject(PresenterObjectType type)
            => CreateObject(type);

        /// <summary>
        /// Each call builds a new object parented to the model root. The delegates let it get and
        /// release renderers without holding the pool.
        /// </summary>
        public DefaultPresenterObject CreateObject(PresenterObjectType type)
            => new(
                type,
                m_RenderObject,
                t => m_RendererPool.GetObject(t),
                obj => m_RendererPool.ReleaseHierarchy(obj)
            );

        public void Destroy()
        {
            m_RendererPool.ReleaseHierarchy(m_RenderObject);
        }
        
        public void DestroyRoot()
        {
            m_RendererPool.ReleaseModelRoot(m_RenderObject);
        }

        /// <summary>
        /// The model does not track its objects; it only asks the object to destroy itself.
        /// </summary>
        public void DestroyObject(IPresenterObject obj)
        {
            obj.Destroy();
        }

        public void SetTransform(TransformValues transform)
        {
            m_RenderObject.TransformValues = transform;
        }
        
        /// <summary>
        /// This overload sets the full matrix, while the other sets position, rotation and scale
        /// values.
        /// </summary>
        public void SetTransform(double4x4 transform)
        {
            m_RenderObject.Transform = transform;
        }
        
        /// <summary>
        /// Forwards visibility reads and writes straight to the root renderer.
        /// </summary>
        private class ModelVisibilityAccessor : IModelVisibilityAccessor
        {
            readonly GOBaseRenderer m_Renderer;
            
            public ModelVisibilityAccessor(GOBaseRenderer renderer)
            {
                m_Renderer = renderer;
            }
            
            public bool Get() => m_Renderer.GetVisibility();

            public void Set(bool visibility)
            {
                m_Renderer.SetVisibility(visibility);
            }
        }
    }
}
