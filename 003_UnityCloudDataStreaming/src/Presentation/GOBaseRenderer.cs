using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// One pooled GameObject per node. The GameObject is active only while the renderer is both
    /// enabled (handed out and shown) and visible (its model shown), so the pool and the model
    /// visibility never overwrite each other's state.
    /// </summary>
    internal abstract class GOBaseRenderer : IStreamingRenderer
    {
        protected readonly GameObject m_GameObject;

        readonly List<IStreamingRenderer> m_Children = new List<IStreamingRenderer>();
        GOBaseRenderer m_ParentRenderer;
        StreamingMetadata m_Metadata;
        bool m_Enabled;
        bool m_Visible = true;
        bool m_Disposed;

        /// <summary>
        /// The GameObject starts inactive; it shows once the renderer is enabled.
        /// </summary>
        protected GOBaseRenderer()
        {
            m_GameObject = new GameObject();
            m_GameObject.SetActive(false);
        }

        public GameObject GameObject => m_GameObject;

        public bool Enabled
        {
            get => m_Enabled;
            set
            {
                m_Enabled = value;
                RefreshActive();
            }
        }

        public string Name
        {
            get => m_GameObject.name;
            set => m_GameObject.name = value;
        }

        public List<IStreamingRenderer> Children => m_Children;

        /// <summary>
        /// Reparenting keeps the local transform, so a node keeps its place relative to its new
        /// parent.
        /// </summary>
        public Transform Parent
        {
            get => m_GameObject.transform.parent;
            set => m_GameObject.transform.SetParent(value, false);
        }

        /// <summary>
        /// Reads the world matrix; writes the local transform, relative to the parent.
        /// </summary>
        public double4x4 Transform
        {
            get => m_GameObject.transform.localToWorldMatrix.ToDouble4x4();
            set => SetLocalMatrix(m_GameObject.transform, value);
        }

        /// <summary>
        /// The local transform; only the x scale is kept, as the values hold one uniform scale.
        /// </summary>
        public TransformValues TransformValues
        {
            get => TransformValues.FromLocalTransform(m_GameObject.transform);
            set
            {
                var transform = m_GameObject.transform;
                transform.localPosition = value.Position.ToVector3();
                transform.localRotation = value.Rotation;
                transform.localScale = new Vector3(value.Scale, value.Scale, value.Scale);
            }
        }

        public abstract int UnityLayer { get; set; }

        public abstract Mesh Mesh { get; set; }

        public abstract IStreamingMaterial[] Materials { get; }

        public abstract void SetMaterials(IStreamingMaterial[] materials);

        public virtual StreamingMetadata Metadata
        {
            get => m_Metadata;
            set => m_Metadata = value;
        }

        /// <summary>
        /// Whether the model this node belongs to is shown.
        /// </summary>
        public bool GetVisibility() => m_Visible;

        public void SetVisibility(bool visibility)
        {
            m_Visible = visibility;
            RefreshActive();
        }

        /// <summary>
        /// Places the child's GameObject under this one and keeps it in <see cref="Children"/>.
        /// </summary>
        public void AddChild(IStreamingRenderer child)
        {
            child.Parent = m_GameObject.transform;
            m_Children.Add(child);
            if (child is GOBaseRenderer renderer)
            {
                renderer.m_ParentRenderer = this;
            }
        }

        public void RemoveChild(IStreamingRenderer child)
        {
            if (m_Children.Remove(child) && child is GOBaseRenderer renderer && renderer.m_ParentRenderer == this)
            {
                renderer.m_ParentRenderer = null;
            }
        }

        public void ClearChildren()
        {
            foreach (var child in m_Children)
            {
                if (child is GOBaseRenderer renderer && renderer.m_ParentRenderer == this)
                {
                    renderer.m_ParentRenderer = null;
                }
            }

            m_Children.Clear();
        }

        /// <summary>
        /// Resets this node alone, detaches it from its parent node and hands it to
        /// <paramref name="onDestroy"/>, which returns it to the pool. Its children stay where
        /// they are.
        /// </summary>
        public void Release(Action<GOBaseRenderer> onDestroy)
        {
            m_ParentRenderer?.RemoveChild(this);
            ClearChildren();
            Release();
            onDestroy?.Invoke(this);
        }

        /// <summary>
        /// Releases this node and every node below it, breadth first. The queue is a work list
        /// shared between calls and is left empty.
        /// </summary>
        public void ReleaseRecursive(Queue<GOBaseRenderer> queue, Action<GOBaseRenderer> onDestroy)
        {
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var renderer = queue.Dequeue();
                foreach (var child in renderer.m_Children)
                {
                    if (child is GOBaseRenderer childRenderer)
                    {
                        queue.Enqueue(childRenderer);
                    }
                }

                renderer.Release(onDestroy);
            }
        }

        /// <summary>
        /// Resets the node before it goes back to the pool: hidden, renamed, without mesh, metadata
        /// or id component, and at the identity transform.
        /// </summary>
        protected virtual void Release()
        {
            Enabled = false;
            m_Visible = true;
            Name = "Available";
            Mesh = null;
            m_Metadata = null;
            ResetTransform();
            if (m_GameObject.TryGetComponent<UnityIdComponent>(out var unityIdComponent))
            {
                UnityEngine.Object.Destroy(unityIdComponent);
            }
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }

            m_Disposed = true;
            // Destroy is only allowed in play mode; in the editor outside play mode,
            // DestroyImmediate is needed.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(m_GameObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(m_GameObject);
            }
        }

        void RefreshActive()
        {
            var active = m_Enabled && m_Visible;
            if (m_GameObject.activeSelf != active)
            {
                m_GameObject.SetActive(active);
            }
        }

        void ResetTransform()
        {
            var transform = m_GameObject.transform;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Splits an affine matrix into translation, rotation and scale. A mirroring matrix (negative
        /// determinant) gets a negative x scale.
        /// </summary>
        static void SetLocalMatrix(Transform transform, double4x4 matrix)
        {
            var x = matrix.c0.xyz;
            var y = matrix.c1.xyz;
            var z = matrix.c2.xyz;
            var scale = new double3(math.length(x), math.length(y), math.length(z));
            if (math.dot(math.cross(x, y), z) < 0)
            {
                scale.x = -scale.x;
            }

            transform.localPosition = matrix.c3.xyz.ToVector3();
            transform.localScale = scale.ToVector3();
            if (scale.y != 0 && scale.z != 0)
            {
                transform.localRotation = Quaternion.LookRotation((z / scale.z).ToVector3(), (y / scale.y).ToVector3());
            }
        }
    }
}
