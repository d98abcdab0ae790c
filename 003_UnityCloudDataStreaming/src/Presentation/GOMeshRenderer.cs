/*
 * Pooled renderer built from a MeshFilter and a MeshRenderer. The mesh goes to sharedMesh, and
 * streaming materials are copied and applied through their Unity materials as sharedMaterials.
 */
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Game object representing a mesh.
    /// </summary>
    internal sealed class GOMeshRenderer : GOBaseRenderer
    {
        private readonly MeshFilter m_MeshFilter;
        private readonly MeshRenderer m_MeshRenderer;
        /// <summary>
        /// Null until the first non-null SetMaterials call.
        /// </summary>
        private IStreamingMaterial[] m_Materials;
        public GOMeshRenderer()
        {
            m_MeshFilter = m_GameObject.AddComponent<MeshFilter>();
            m_MeshRenderer = m_GameObject.AddComponent<MeshRenderer>();
        }

        public override int UnityLayer
        {
            get => m_GameObject.layer;
            set => m_GameObject.layer = value;
        }

        public override Mesh Mesh
        {
            get => m_MeshFilter.sharedMesh;
            // sharedMesh assigns the mesh without Unity making a per-renderer copy.
            set => m_MeshFilter.sharedMesh = value;
        }

        public override IStreamingMaterial[] Materials => m_Materials;

        public override void SetMaterials(IStreamingMaterial[] materials)
        {
            // A null array keeps the previous materials.
            if (materials is null)
            {
                return;
            }

            // Copies the array, so later writes to the caller's array do not change what Materials
            // returns.
            m_Materials = new IStreamingMaterial[materials.Length];
            Material[] mats = new Material[materials.Length];
            for (var i = 0; i < m_Materials.Length; i++)
            {
                m_Materials[i] = materials[i];
                mats[i] = materials[i].UnityMaterial;
                m_MeshRenderer.sharedMaterials = mats;
            }
            m_MeshRenderer.sharedMaterials = mats;
        }
    }
}
