using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

namespace Unity.Cloud.DataStreaming.Picking
{
    /// <summary>
    /// Casts a ray by rendering all enabled meshes into 1x1 targets through a tiny orthographic
    /// camera aligned with the ray, then reading back ID colour, depth and normal.
    /// </summary>
    sealed class RenderingPicker : IPicker, IDisposable
    {
        /// <summary>
        /// Pairs an ID with its pickable so removal can free the ID; IsEnabled skips drawing
        /// without freeing anything.
        /// </summary>
        sealed class PickableData : IDisposable
        {
            public readonly PickableId PickableId;
            public readonly IPickable Pickable;
            public bool IsEnabled { get; set; } = true;

            public PickableData(PickableId pickableId, IPresenterModel modelRoot, float4x4 modelFromLocal, RenderObjectData data, Material indexMaterial, Material normalMaterial)
            {
                PickableId = pickableId;
                Pickable = new PickableObject(pickableId, modelRoot, modelFromLocal, data, indexMaterial, normalMaterial);
            }

            public void Dispose() { Pickable?.Dispose(); }
        }

        readonly StreamingMaterialFactory m_MaterialFactory;
        readonly StreamingObjectPool<PooledTextures> m_TexturePool;
        readonly StreamingObjectPool<PooledCommandBuffer> m_CommandBufferPool;
        readonly Material m_DepthMaterial;
        readonly bool m_SupportsAsyncGpuReadback;
        readonly PickableIdGenerator m_PickableIdGenerator = new PickableIdGenerator();
        readonly Dictionary<RenderObjectData, List<PickableData>> m_DataByRenderObject = new Dictionary<RenderObjectData, List<PickableData>>();
        readonly Dictionary<PickableId, PickableData> m_DataByPickableId = new Dictionary<PickableId, PickableData>();
        /// <summary>
        /// Flips Z to turn Unity's left-handed look-at into the right-handed view matrix the GPU
        /// expects.
        /// </summary>
        static readonly Matrix4x4 k_ScaleMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, -1));

        public RenderingPicker(StreamingMaterialFactory materialFactory)
        {
            m_MaterialFactory = materialFactory;
            m_DepthMaterial = materialFactory.InstantiateSpecialMaterial(SpecialMaterialType.Depth);
            m_SupportsAsyncGpuReadback = SystemInfo.supportsAsyncGPUReadback;
            m_TexturePool = new StreamingObjectPool<PooledTextures>(() => new PooledTextures(m_SupportsAsyncGpuReadback), (x) => x.Dispose());
            m_CommandBufferPool = new StreamingObjectPool<PooledCommandBuffer>(() => new PooledCommandBuffer(), (x) => x.Dispose());
        }

        public void Dispose()
        {
            m_TexturePool.Dispose();
            m_CommandBufferPool.Dispose();
            UnityEngine.Object.Destroy(m_DepthMaterial);
            foreach (var pickableData in m_DataByPickableId.Values)
            {
                pickableData.Dispose();
            }

            m_DataByPickableId.Clear();
            m_DataByRenderObject.Clear();
        }

        static Matrix4x4 GetViewMatrix(DoubleRay ray)
        {
            var rayOrigin = ray.Origin.ToVector3();
            var rayDirection = ray.Direction.ToVector3();
            // Chooses an up hint opposite the ray's vertical sign so the hint is never the ray
            // direction itself.
            var upOption = ray.Direction.y > 0 ? Vector3.down : Vector3.up;
            // Rotating the direction a quarter turn toward the hint gives an up vector
            // perpendicular to the ray.
            var up = Vector3.RotateTowards(rayDirection, upOption, Mathf.PI / 2, 0);
            Vector3.Angle(rayDirection, up);

            Matrix4x4 lookAt = Matrix4x4.LookAt(rayOrigin, rayOrigin + rayDirection, up);

            // Unity has a left-handed view matrix, we need a right-handed one, although this is GL-style rather than DX as GL would use inverse(lookAt).
            var viewMatrix = k_ScaleMatrix * lookAt.inverse;

            //Notes;
            // Up is a bit arbitrary, but what we need to do is be a surface that the GPU will rasterize polys to. We need a non arbitrary direction such that
            // there is a continuous distribution of angles that project to different points on our render texture across the orthographic cross-section.
            // Essentially we need to be able to separate the points at constant intervals in two dimensions across the cross-section, we're choosing the plane
            // through our origin that is perpendicular to our incoming origin to target direction for this.
            // We are doing to rejoin that the 'Up' direction is being manually selected to be normal to our camera's direction, in its direction towards the origin ie: the opposite direction to our orientation.
            // I realize this is maybe a bit opaque a position for the direction of the original ray, but that's the important bit, the orientation our resulting camera should be along the ray,
            // the up direction is primarily something to help us construct our lookat which outputs a object rotation rather than a camera orientation so we need to manually specify it;
            // the opposite direction of our laser is a good place to choose (ie:projecting down onto the far plane as opposed to projecting it up towards the caster).
            // Why the the opposite direction? - seems to reduce cross renderings of rays in moderately close proximity to the camera/caster.
            //
            // We've now got a suitable camera matrix however unity uses a lefthanded representation while most LinAlg situations use right handed.
            // Because we've supplied opengl a lookat suitable for a right handed system it works fine if we manually handle the translation from unity's lookat to
            // a lookat that will function in their LinAlg.

            //another final note; orthographic matrix uses "lookat(sideways).inv()" as the camera matrix rather than just "lookat(sideways)" we need to invert our matrix esssentially in a backwards sort of application of the lookat matrix.

            return viewMatrix;
        }

        /// <summary>
        /// Defaults give a cross-section 0.02 wide and high; depth covers 0 to maxDistance, so a
        /// normalized depth of 1 means nothing was hit.
        /// </summary>
        static Matrix4x4 GetProjectionMatrix(float maxDistance, float width = 0.01f, float height = 0.01f) { return Matrix4x4.Ortho(-width, width, -height, height, 0, maxDistance); }

        PooledCommandBuffer SetupCommandBuffer(PooledTextures textures, Matrix4x4 viewMatrix, Matrix4x4 projectionMatrix, RaycastOptions options, TaskCompletionSource<Color32> colorTcs = null, TaskCompletionSource<float> depthTcs = null, TaskCompletionSource<Color32> normalTcs = null)
        {
            PooledCommandBuffer commandBuffer = m_CommandBufferPool.GetObject();
            // Pooled buffers keep their earlier commands, so they must be cleared before reuse.
            commandBuffer.Clear();
            commandBuffer.SetViewProjectionMatrices(viewMatrix, projectionMatrix);
            commandBuffer.SetRenderTarget(textures.ColorRtId, textures.DepthRtId);
            // White clear decodes to pickable ID 65535, which RaycastAsync treats as a miss.
            commandBuffer.ClearRenderTarget(true, true, Color.white);
            foreach (var pickableData in m_DataByPickableId.Values)
            {
                if (!pickableData.IsEnabled)
                    continue;

                var pickable = pickableData.Pickable;
                // Applied to each pickable every time, because its material state carries over
                // from earlier raycasts.
                pickable.EnableIndexMask(options.HasFlag(RaycastOptions.ExcludeHidden));
                commandBuffer.DrawMesh(pickable.GetMesh(), pickable.GetWorldFromLocalMatrix(), pickable.GetIndexMaterial());
            }

            // Copies depth into a float colour target so it can be read back; depth targets cannot
            // be read directly.
            commandBuffer.Blit(textures.DepthRtId, textures.DepthColorRtId, m_DepthMaterial);

            // Reuses the depth buffer without clearing depth first, so the normal pass only keeps
            // the surfaces that won the index pass.
            commandBuffer.SetRenderTarget(textures.NormalRtId, textures.DepthRtId);
            commandBuffer.ClearRenderTarget(false, true, Color.black);
            foreach (var pickableData in m_DataByPickableId.Values)
            {
                if (!pickableData.IsEnabled)
                    continue;

                var pickable = pickableData.Pickable;
                commandBuffer.DrawMesh(pickable.GetMesh(), pickable.GetWorldFromLocalMatrix(), pickable.GetNormalMaterial());
            }

            // Without async readback the caller copies the targets on the CPU after execution.
            if (m_SupportsAsyncGpuReadback) //No need to do readback if we're transferring texture data.
            {
                if (colorTcs != null)
                    commandBuffer.RequestAsyncReadback(textures.ColorRt, request => OnTextureReadback(request, colorTcs, "color"));

                if (depthTcs != null)
                    commandBuffer.RequestAsyncReadback(textures.DepthColorRt, request => OnTextureReadback(request, depthTcs, "depth"));

                if (normalTcs != null)
                    commandBuffer.RequestAsyncReadback(textures.NormalRt, request => OnTextureReadback(request, normalTcs, "normal"));
            }

            return commandBuffer;
        }

        static void OnTextureReadback<TResult>(AsyncGPUReadbackRequest request, TaskCompletionSource<TResult> tcs, string resultName)
            where TResult : struct { SetTextureResult(request.GetData<TResult>(), tcs, resultName); }

        /// <summary>
        /// Only the first pixel is used since the targets are 1x1; an empty result faults the task
        /// rather than leaving it hanging.
        /// </summary>
        static void SetTextureResult<TResult>(IEnumerable<TResult> data, TaskCompletionSource<TResult> tcs, string resultName)
            where TResult : struct
        {
            foreach (var result in data)
            {
                tcs.SetResult(result);
                return;
            }

            tcs.SetException(new InvalidOperationException("Empty " + resultName + " texture"));
        }

        /// <summary>
        /// ReadPixels reads from the active render texture, so it is switched and then restored for
        /// other rendering.
        /// </summary>
        static void TransferTextureData(RenderTexture src, Texture2D dst)
        {
            if (src.width != dst.width || src.height != dst.height)
                throw new InvalidOperationException("Texture size mismatch");

            var current = RenderTexture.active;
            RenderTexture.active = src;
            dst.ReadPixels(new Rect(0, 0, dst.width, dst.height), 0, 0);
            dst.Apply();
            RenderTexture.active = current;
        }

        /// <summary>
        /// Maps each byte to roughly -1 to 1, e.g. 128 gives 0 and 255 gives about 0.99.
        /// </summary>
        static float3 GetNormal(Color32 color) { return new float3(color.r, color.g, color.b) * (2.0f / 256.0f) - new float3(1, 1, 1); }

        class PooledCommandBuffer : CommandBuffer, IStreamingObject
        {
            public bool Disposed { get; set; }
            public int Index { get; set; }
        }

        sealed class PooledTextures : IStreamingObject, IDisposable
        {
            public readonly RenderTexture ColorRt;
            public readonly RenderTargetIdentifier ColorRtId;
            public readonly Texture2D ColorTex;
            public readonly RenderTexture DepthRt;
            public readonly RenderTargetIdentifier DepthRtId;
            public readonly RenderTexture DepthColorRt;
            public readonly RenderTargetIdentifier DepthColorRtId;
            public readonly Texture2D DepthColorTex;
            public readonly RenderTexture NormalRt;
            public readonly RenderTargetIdentifier NormalRtId;
            public readonly Texture2D NormalTex;

            public bool Disposed { get; set; }

            public int Index { get; set; }

            public PooledTextures(bool supportsAsyncGpuReadback, int width = 1, int height = 1)
            {
                CreateRenderTexture(width, height, RenderTextureFormat.ARGB32, out ColorRt, out ColorRtId);
                CreateRenderTexture(width, height, RenderTextureFormat.Depth, out DepthRt, out DepthRtId);
                CreateRenderTexture(width, height, RenderTextureFormat.RFloat, out DepthColorRt, out DepthColorRtId);
                CreateRenderTexture(width, height, RenderTextureFormat.ARGB32, out NormalRt, out NormalRtId);

                if (!supportsAsyncGpuReadback)
                {
                    CreateTexture2D(width, height, TextureFormat.ARGB32, out ColorTex);
                    CreateTexture2D(width, height, TextureFormat.RFloat, out DepthColorTex);
                    CreateTexture2D(width, height, TextureFormat.ARGB32, out NormalTex);
                }
            }

            static void CreateRenderTexture(int width, int height, RenderTextureFormat format, out RenderTexture renderTexture, out RenderTargetIdentifier renderTargetIdentifier)
            {
                // Only the depth format gets a 32-bit depth buffer; Linear stops sRGB conversion
                // from corrupting encoded IDs.
                renderTexture = new RenderTexture(width, height, format == RenderTextureFormat.Depth ? 32 : 0, format, RenderTextureReadWrite.Linear)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                renderTargetIdentifier = new RenderTargetIdentifier(renderTexture);
            }

            static void CreateTexture2D(int width, int height, TextureFormat format, out Texture2D texture2D)
            {
                texture2D = new Texture2D(width, height, format, false, true)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
            }

            public void Dispose()
            {
                UnityEngine.Object.Destroy(ColorRt);
                UnityEngine.Object.Destroy(DepthRt);
                UnityEngine.Object.Destroy(DepthColorRt);
                UnityEngine.Object.Destroy(NormalRt);
                UnityEngine.Object.Destroy(ColorTex);
                UnityEngine.Object.Destroy(DepthColorTex);
                UnityEngine.Object.Destroy(NormalTex);
            }
        }

        struct RenderObjectQueueItem
        {
            public float4x4 ModelFromParent { get; set; }
            public RenderObjectData RenderObjectData { get; set; }

            public RenderObjectQueueItem(float4x4 modelFromParent, RenderObjectData renderObjectData)
            {
                ModelFromParent = modelFromParent;
                RenderObjectData = renderObjectData;
            }
        }

        /// <summary>
        /// Walks the render object tree breadth-first, accumulating model-from-local transforms,
        /// and registers one pickable per node that has a mesh.
        /// </summary>
        public void AddPickable(IPresenterModel model, RenderObjectData data)
        {
            var pickables = new List<PickableData>();
            var queue = new Queue<RenderObjectQueueItem>();
            queue.Enqueue(new RenderObjectQueueItem(float4x4.identity, data));

            while (queue.Count > 0)
            {
                var currentItem = queue.Dequeue();
                var localTransform = (float4x4)currentItem.RenderObjectData.Transform;
                var modelFromLocal = math.mul(currentItem.ModelFromParent, localTransform);
                EnqueueAllChildren(queue, modelFromLocal, currentItem.RenderObjectData);

                // Nodes without a mesh still pass their transform on to their children but get no
                // ID.
                if (currentItem.RenderObjectData.Mesh == null)
                    continue;

                var pickableId = m_PickableIdGenerator.GetId();
                var pickableData = new PickableData(pickableId, model, modelFromLocal, currentItem.RenderObjectData, m_MaterialFactory.InstantiateSpecialMaterial(SpecialMaterialType.Index),
                    m_MaterialFactory.InstantiateSpecialMaterial(SpecialMaterialType.Normal));
                m_DataByPickableId.Add(pickableId, pickableData);
                pickables.Add(pickableData);
            }

            // Add throws if the same root is registered twice without removing it first.
            m_DataByRenderObject.Add(data, pickables);
        }

        static void EnqueueAllChildren(Queue<RenderObjectQueueItem> queue, float4x4 modelFromLocal, RenderObjectData renderObjectData)
        {
            if (renderObjectData.Children == null)
                return;

            foreach (var child in renderObjectData.Children)
            {
                queue.Enqueue(new RenderObjectQueueItem(modelFromLocal, child));
            }
        }

        /// <summary>
        /// Frees IDs for reuse and disposes the materials of the removed pickables.
        /// </summary>
        public void RemovePickable(RenderObjectData data)
        {
            if (!m_DataByRenderObject.TryGetValue(data, out var pickables))
                return;

            foreach (var pickableData in pickables)
            {
                m_DataByPickableId.Remove(pickableData.PickableId);
                m_PickableIdGenerator.ReleaseId(pickableData.PickableId);
                pickableData.Dispose();
            }

            m_DataByRenderObject.Remove(data);
        }

        public void SetPickableEnabled(RenderObjectData data, bool isVisible)
        {
            if (!m_DataByRenderObject.TryGetValue(data, out var pickables))
                return;

            foreach (var pickableData in pickables)
            {
                pickableData.IsEnabled = isVisible;
            }
        }

        /// <summary>
        /// Null feature IDs above 65535 are clamped because a decoded index ID cannot go higher.
        /// </summary>
        static bool IsNullFeatureId(int indexId, UnityIdData data) { return Mathf.Min(ushort.MaxValue, data.NullFeatureId) == indexId; }

        internal static InstanceId ConvertIds(UnityIdData unityIdData, int indexId)
        {
            Validate.IsNotNull(unityIdData, nameof(unityIdData));
            var instanceIds = unityIdData.InstanceIds;
            // Out-of-range index IDs fail validation instead of reading past the array.
            Validate.IsBetweenOrEqual(indexId, 0, instanceIds.Length - 1, nameof(indexId));
            return instanceIds[indexId];
        }

        public async Task<RaycastResult> RaycastAsync(DoubleRay ray, double maxDistance) { return await RaycastAsync(ray, maxDistance, RaycastOptions.None); }

        public async Task<RaycastResult> RaycastAsync(DoubleRay ray, double maxDistance, RaycastOptions options)
        {
            // Rendering uses float precision, so very large distances lose accuracy.
            var maxDistanceFloat = (float)maxDistance;
            var textures = m_TexturePool.GetObject();
            var viewMatrix = GetViewMatrix(ray);
            const float width = 0.01f;
            const float height = width;
            var projectionMatrix = GetProjectionMatrix(maxDistanceFloat, width, height);
            //setup a single pixel render target to read the one pixel we need from the depthRT

            var colorTcs = new TaskCompletionSource<Color32>();
            var depthTcs = new TaskCompletionSource<float>();
            var normalTcs = new TaskCompletionSource<Color32>();
            var commandBuffer = SetupCommandBuffer(textures, viewMatrix, projectionMatrix, options, colorTcs, depthTcs, normalTcs);

            Graphics.ExecuteCommandBuffer(commandBuffer);

            if (!m_SupportsAsyncGpuReadback)
            {
                TransferTextureData(textures.ColorRt, textures.ColorTex);
                SetTextureResult(textures.ColorTex.GetPixels32(), colorTcs, "color");
                TransferTextureData(textures.DepthColorRt, textures.DepthColorTex);
                SetTextureResult(textures.DepthColorTex.GetPixels().Select(x => x.r), depthTcs, "depth");
                TransferTextureData(textures.NormalRt, textures.NormalTex);
                SetTextureResult(textures.NormalTex.GetPixels32(), normalTcs, "normal");
            }

            // Depth and normal are awaited too, so the pooled resources are only released after
            // every readback is done.
            var color = await colorTcs.Task;
            var extractedDepth = await depthTcs.Task;
            var normalColor = await normalTcs.Task;

            //release the objects we created for this command buffer.
            m_CommandBufferPool.ReleaseObject(commandBuffer);
            m_TexturePool.ReleaseObject(textures);

            //calculate the scaled distance;
            var rayDistance = extractedDepth * maxDistanceFloat;
            //If nothing was hit, return invalid
            if (Mathf.Approximately(rayDistance, maxDistanceFloat))
                return RaycastResult.Invalid;

            //Retrieve the pickable ID from the color
            var pickableId = IndexTextureUtility.DecodePickableId(color);
            // An ID of 65535 means only the white clear colour was read back, so nothing was hit.
            if (pickableId.Id == PickableIdGenerator.MaxPickableId)
                return RaycastResult.Invalid;

            var indexId = IndexTextureUtility.DecodeIndexId(color);
            Validate.IsNotNull(pickableId, nameof(pickableId));
            // An ID not found here belongs to an object removed after the draw was queued.
            if (!m_DataByPickableId.TryGetValue(pickableId, out var pickableData))
                throw new KeyNotFoundException($"PickableId {pickableId.Id} not found");

            var unityIdData = pickableData.Pickable.GetUnityIdData();
            var modelId = pickableData.Pickable.GetModelId();
            var instanceId = IsNullFeatureId(indexId, unityIdData) ? InstanceId.None : ConvertIds(unityIdData, indexId);
            double3 position = ray.GetPoint(rayDistance);
            float3 normal = GetNormal(normalColor);
            return new RaycastResult(modelId, instanceId, rayDistance, position, normal);
        }
    }
}
