/*
 * Binds one mesh to its own index and normal materials so it can be drawn in a picking render. The
 * constructor validates the render data. It writes the pickable ID, texture-coordinate index and
 * channel selectors into the index material and starts both materials with a black mask.
 * Afterwards, callers read the mesh, the world matrix and the materials. They may first switch in
 * the mask of the first render material. Both materials are destroyed on Dispose.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace Unity.Cloud.DataStreaming.Picking
{
    sealed class PickableObject : IPickable, IDisposable
    {
        static readonly int k_PickableIdMsbKey = Shader.PropertyToID("_PickableIdMsb");
        static readonly int k_PickableIdLsbKey = Shader.PropertyToID("_PickableIdLsb");
        static readonly int k_MaskTexKey = Shader.PropertyToID("_MaskTex");
        readonly Material m_IndexMaterial;

        readonly Material m_NormalMaterial;
        readonly IPresenterModel m_ModelRoot;
        readonly float4x4 m_ModelFromLocal;
        readonly RenderObjectData m_RenderObjectData;

        public PickableObject(PickableId pickableId, IPresenterModel modelRoot, float4x4 modelFromLocal, RenderObjectData data, Material indexMaterial, Material normalMaterial)
        {
            Validate.IsNotNull(pickableId, nameof(pickableId));
            Validate.IsNotNull(data, nameof(data));
            m_RenderObjectData = data;
            m_ModelRoot = modelRoot;
            m_ModelFromLocal = modelFromLocal;

            // Fills in the None default before any UnityIdData member is read, so those reads
            // never start from a null reference.
            m_RenderObjectData.UnityIdData ??= UnityIdData.None;
            Validate.IsNotNullUnity(data.Mesh, nameof(data.Mesh));
            // An index texture is required even when the default None data was substituted above.
            Validate.IsNotNull(data.UnityIdData.IndexTexture, nameof(data.UnityIdData.IndexTexture));
            Validate.IsNotNullUnity(indexMaterial, nameof(indexMaterial));
            m_IndexMaterial = indexMaterial;
            m_IndexMaterial.mainTexture = data.UnityIdData.IndexTexture;
            // For ID 300 (256 + 44), msb = 1/255 and lsb = 44/255.
            IndexTextureUtility.EncodePickableId(pickableId, out var msb, out var lsb);
            m_IndexMaterial.SetFloat(k_PickableIdMsbKey, msb);
            m_IndexMaterial.SetFloat(k_PickableIdLsbKey, lsb);
            m_IndexMaterial.SetInt(IndexShaderUtility.k_IndexTexCoordKey, data.UnityIdData.TexCoord);
            Validate.IsNotNull(data.UnityIdData.Channels, nameof(data.UnityIdData.Channels));
            // Two channel entries are read next, and each must be 0 to 3 to index k_Channels.
            Validate.IsGreater(data.UnityIdData.Channels.Length, 1, nameof(data.UnityIdData.Channels));
            m_IndexMaterial.SetVector(IndexShaderUtility.k_Channel0Key, IndexShaderUtility.k_Channels[data.UnityIdData.Channels[0]]);
            m_IndexMaterial.SetVector(IndexShaderUtility.k_Channel1Key, IndexShaderUtility.k_Channels[data.UnityIdData.Channels[1]]);

            Validate.IsNotNull(normalMaterial, nameof(normalMaterial));
            m_NormalMaterial = normalMaterial;
            m_NormalMaterial.SetInt(IndexShaderUtility.k_IndexTexCoordKey, data.UnityIdData.TexCoord);
            // The black texture is the unmasked state until EnableIndexMask is called.
            m_NormalMaterial.SetTexture(k_MaskTexKey, Texture2D.blackTexture);
        }

        public ModelStreamId GetModelId() { return m_RenderObjectData.ModelId; }

        public UnityIdData GetUnityIdData() { return m_RenderObjectData.UnityIdData; }

        public Mesh GetMesh()
        {
            Validate.IsNotNullUnity(m_RenderObjectData.Mesh, nameof(Mesh));
            return m_RenderObjectData.Mesh;
        }

        /// <summary>
        /// The model root's world transform is read on each call, so moving the model moves the
        /// pickable without rebuilding it.
        /// </summary>
        public Matrix4x4 GetWorldFromLocalMatrix() { return math.mul((float4x4)m_ModelRoot.WorldTransform, m_ModelFromLocal); }

        public Material GetIndexMaterial() { return m_IndexMaterial; }

        public Material GetNormalMaterial() { return m_NormalMaterial; }

        /// <summary>
        /// Reads only the first entry of Materials, so that list must not be empty.
        /// </summary>
        public void EnableIndexMask(bool enabled)
        {
            var maskTex = m_RenderObjectData.Materials[0].GetMask();
            // Falls back to the black texture when masking is off or the material has no mask.
            var texture = enabled && (maskTex != null) ? maskTex : Texture2D.blackTexture;

            m_IndexMaterial.SetTexture(k_MaskTexKey, texture);
            m_NormalMaterial.SetTexture(k_MaskTexKey, texture);
        }

        /// <summary>
        /// The object owns both materials it was given, so they must not be shared with other
        /// users.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(m_IndexMaterial);
            UnityEngine.Object.Destroy(m_NormalMaterial);
        }
    }
}
