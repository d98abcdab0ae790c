/*
 * Wraps one pooled GOBaseRenderer as a presenter object that is also a node for creating children.
 * Construction takes a renderer of the requested type from the create delegate, attaches it to the
 * parent and copies the parent's layer. CreateObject passes this renderer as the parent, together
 * with the same create and destroy delegates, so every object in a hierarchy shares them. The
 * remaining properties forward straight to the renderer.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// The default presenter object implementation.
    /// </summary>
    internal sealed class DefaultPresenterObject : IPresenterObject, IPresenterNode
    {
        private readonly GOBaseRenderer m_RenderObject;
        private readonly Func<PresenterObjectType, GOBaseRenderer> m_CreateObject;
        private readonly Action<GOBaseRenderer> m_DestroyObject;

        /// <summary>
        /// Added lazily on the first UnityIdData assignment, so the getter returns null until then.
        /// </summary>
        private UnityIdComponent m_UnityIdComponent;

        public DefaultPresenterObject(
            PresenterObjectType type,
            IStreamingRenderer parent,
            Func<PresenterObjectType, GOBaseRenderer> createObject,
            Action<GOBaseRenderer> destroyObject)
        {
            this.m_CreateObject = createObject;
            this.m_DestroyObject = destroyObject;
            // The renderer must exist before it can be attached to the parent and given the
            // parent's layer.
            this.m_RenderObject = createObject.Invoke(type);
            parent.AddChild(m_RenderObject);
            m_RenderObject.UnityLayer = parent.UnityLayer;
        }

        public IStreamingMaterial[] Materials
        {
            get => m_RenderObject.Materials;
            set => m_RenderObject.SetMaterials(value);
        }

        public Mesh Mesh
        {
            get => m_RenderObject.Mesh;
            set => m_RenderObject.Mesh = value;
        }

        public StreamingMetadata Metadata
        {
            get => m_RenderObject.Metadata;
            set => m_RenderObject.Metadata = value;
        }

        public string Name
        {
            get => m_RenderObject.Name;
            set => m_RenderObject.Name = value;
        }

        public TransformValues LocalTransform
        {
            get => m_RenderObject.TransformValues;
            set => m_RenderObject.TransformValues = value;
        }

        public double4x4 WorldTransform => m_RenderObject.Transform;

        public UnityIdData UnityIdData
        {
            get => m_UnityIdComponent == null ? null : m_UnityIdComponent.Data;
            set
            {
                if (m_UnityIdComponent == null)
                {
                    // Only the first assignment adds a component; later assignments overwrite Data
                    // on the same one.
                    m_UnityIdComponent = m_RenderObject.GameObject.AddComponent<UnityIdComponent>();
                }

                m_UnityIdComponent.Data = value;
            }
        }

        /// <summary>
        /// Explicit interface form, so IPresenterNode callers get an IPresenterObject while direct
        /// callers get the concrete type.
        /// </summary>
        IPresenterObject IPresenterNode.CreateObject(PresenterObjectType type)
        {
            return this.CreateObject(type);
        }

        public DefaultPresenterObject CreateObject(PresenterObjectType type)
        {
            return new DefaultPresenterObject(
                type,
                this.m_RenderObject,
                this.m_CreateObject,
                this.m_DestroyObject);
        }

        /// <summary>
        /// Hands the renderer to the destroy delegate given at construction.
        /// </summary>
        public void Destroy()
        {
            m_DestroyObject(m_RenderObject);
        }

        /// <summary>
        /// Active state is the renderer's Enabled flag, so IsActive always reflects the last
        /// SetActive call.
        /// </summary>
        public bool IsActive => m_RenderObject.Enabled;

        public void SetTransform(TransformValues transform)
        {
            m_RenderObject.TransformValues = transform;
        }

        /// <summary>
        /// The matrix overload writes the same Transform that WorldTransform reads; the
        /// TransformValues overload writes the values that LocalTransform reads.
        /// </summary>
        public void SetTransform(double4x4 transform)
        {
            m_RenderObject.Transform = transform;
        }

        public void SetActive(bool active)
        {
            m_RenderObject.Enabled = active;
        }
    }
}
