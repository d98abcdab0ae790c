/*
 * Renders instance masks by blitting an index texture through a mask material that receives an
 * array of up to 1023 colors, one slot per position in the caller's instance list. The public
 * CreateMask overloads fill the shared m_MaskValues array, either from raw colors, from sets of
 * hidden and highlighted instances, or from per-instance state. The private overload then uploads
 * that array with the texture-coordinate and channel settings and blits into a pooled mask. Masks
 * are pooled by width and height and returned through ReleaseMask. Because the array and the
 * material are shared, calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    internal sealed class MaskGenerator : IDisposable
    {
        /// <summary>
        /// Each input array is validated against this cap, and m_MaskValues has exactly this
        /// length.
        /// </summary>
        public const int k_MaxMaskValues = 1023;
        private static readonly int k_MaskValuesKey = Shader.PropertyToID("_MaskValues");
        private readonly Material m_MaskMaterial;
        /// <summary>
        /// A shared scratch array that every overload clears before filling, so any slot left
        /// unwritten is transparent black.
        /// </summary>
        private readonly Color[] m_MaskValues;
        /// <summary>
        /// One pool per texture size, because a pooled mask can only be reused at its own width and
        /// height.
        /// </summary>
        private readonly Dictionary<TextureSize, StreamingObjectPool<IndexMask>> m_MaskPools = new();

        public MaskGenerator(Material maskMaterial)
        {
            m_MaskMaterial = maskMaterial;
            m_MaskValues = new Color[k_MaxMaskValues];
            // Unity fixes a shader array's size on the first set, so uploading the full-length
            // array here sizes it for all 1023 entries.
            m_MaskMaterial.SetColorArray(k_MaskValuesKey, m_MaskValues);
        }

        /// <summary>
        /// Takes ownership of the material given to the constructor: it destroys it along with
        /// every pool.
        /// </summary>
        public void Dispose()
        {
            if (m_MaskMaterial != null)
            {
                UnityEngine.Object.Destroy(m_MaskMaterial);
            }

            foreach (var (_, pool) in m_MaskPools)
            {
                pool.Dispose();
            }
        }

        /// <summary>
        /// A pool is created the first time a size is requested; its masks are built against this
        /// generator and destroyed by Object.Destroy.
        /// </summary>
        private IndexMask GetMask(int width, int height)
        {
            var textureSize = new TextureSize(width, height);
            if (!m_MaskPools.TryGetValue(textureSize, out var maskPool))
            {
                maskPool = new StreamingObjectPool<IndexMask>(() => new IndexMask(this, width, height),
                    UnityEngine.Object.Destroy, null, null);
                m_MaskPools.Add(textureSize, maskPool);
            }

            return maskPool.GetObject();
        }

        /// <summary>
        /// A mask whose size has no pool is destroyed rather than pooled.
        /// </summary>
        internal void ReleaseMask(IndexMask mask)
        {
            var textureSize = new TextureSize(mask.width, mask.height);
            if (m_MaskPools.TryGetValue(textureSize, out var maskPool))
            {
                maskPool.ReleaseObject(mask);
            }
            else
            {
                UnityEngine.Object.Destroy(mask);
            }
        }

        /// <summary>
        /// Needs at least two entries in channels, each a valid index into
        /// IndexShaderUtility.k_Channels; the two selected vectors go to the shader's two channel
        /// slots.
        /// </summary>
        private IndexMask CreateMask(Texture indexTexture, int indexTexCoord, IReadOnlyList<int> channels)
        {
            var mask = GetMask(indexTexture.width, indexTexture.height);
            
            // Write the current values to the material.
            m_MaskMaterial.SetColorArray(k_MaskValuesKey, m_MaskValues);
            m_MaskMaterial.SetInt(IndexShaderUtility.k_IndexTexCoordKey, indexTexCoord);
            m_MaskMaterial.SetVector(IndexShaderUtility.k_Channel0Key, IndexShaderUtility.k_Channels[channels[0]]);
            m_MaskMaterial.SetVector(IndexShaderUtility.k_Channel1Key, IndexShaderUtility.k_Channels[channels[1]]);

            // The caller owns the returned mask and gives it back through ReleaseMask.
            Graphics.Blit(indexTexture, mask, m_MaskMaterial);

            return mask;
        }

        /// <summary>
        /// Takes 0 to 1023 colors, or Validate throws; they are copied to the front of the array
        /// and the rest stays cleared. Unlike the state-based overload, an empty array still blits
        /// and returns a mask.
        /// </summary>
        internal IndexMask CreateMask(Texture indexTexture, int indexTexCoord, int[] channels,
            Color[] maskValues)
        {
            Validate.IsBetweenOrEqual(maskValues.Length, 0, k_MaxMaskValues, nameof(maskValues));
            
            Array.Clear(m_MaskValues, 0, m_MaskValues.Length);
            Array.Copy(maskValues, m_MaskValues, maskValues.Length);
            return CreateMask(indexTexture, indexTexCoord, channels);
        }
        
        /// <summary>
        /// Builds a fresh MaskState for each id: the highlight from the dictionary, and visibility
        /// 0 if the id is in hiddenInstances. Either collection can be null.
        /// </summary>
        internal IndexMask CreateMask(Texture indexTexture, int indexTexCoord, int[] channels,
            InstanceId[] instanceIds, InstanceId[]? hiddenInstances,
            IDictionary<InstanceId, Color32>? highlightedInstances)
        {
            Validate.IsBetweenOrEqual(instanceIds.Length, 0, k_MaxMaskValues, nameof(instanceIds));

            return CreateMask(indexTexture, indexTexCoord, channels, instanceIds, instanceId =>
            {
                var state = new MaskState();
                if (highlightedInstances != null && highlightedInstances.TryGetValue(instanceId, out var highlight))
                {
                    state.SetHighlight(highlight);
                }

                if (hiddenInstances != null && hiddenInstances.Contains(instanceId))
                {
                    state.SetVisibility(0);
                }

                return state;
            });
        }
        
        /// <summary>
        /// Slot i takes the state of instanceIds[i]. A null state, or the default state (visibility
        /// 255 with a black highlight), leaves the slot cleared. Returns null when no slot was
        /// written, so callers must handle a missing mask.
        /// </summary>
        internal IndexMask CreateMask(Texture indexTexture, int indexTexCoord,
            int[] channels, InstanceId[] instanceIds, Func<InstanceId, IMaskState> stateAccessor)
        {
            Validate.IsBetweenOrEqual(instanceIds.Length, 0, k_MaxMaskValues, nameof(instanceIds));
            
            Array.Clear(m_MaskValues, 0, m_MaskValues.Length);
            var applied = false;
            for (var i = 0; i < instanceIds.Length; i++)
            {
                var state = stateAccessor(instanceIds[i]);
                if (state == null)
                {
                    continue;
                }

                if (state.Visibility != MaskState.DefaultVisibility ||
                    !state.Highlight.IsEqualTo(MaskState.Black))
                {
                    var color = state.Highlight;
                    // Only whether visibility is 0 is encoded. Hidden gives alpha 255 (1.0 after
                    // the Color32 to Color conversion); otherwise the highlight alpha is halved,
                    // so DefaultHighlightColor's 180 becomes 90, about 0.35. A partial visibility
                    // such as 128 with a black highlight writes (0, 0, 0, 0) but still counts as
                    // applied.
                    color.a = (byte)(state.Visibility == 0
                        ? byte.MaxValue
                        : state.Highlight.a / 2);
                    m_MaskValues[i] = color;
                    applied = true;
                }
            }

            if (!applied)
            {
                return null;
            }

            return CreateMask(indexTexture, indexTexCoord, channels);
        }

        /// <summary>
        /// Pool key compared on both dimensions, so 512x256 and 256x512 get separate pools.
        /// </summary>
        private readonly struct TextureSize: IEquatable<TextureSize>
        {
            private readonly int m_Width;
            private readonly int m_Height;

            public TextureSize(int width, int height)
            {
                m_Width = width;
                m_Height = height;
            }
            
            public override int GetHashCode()
            {
                return HashCode.Combine(m_Width, m_Height);
            }

            public override bool Equals(object obj)
            {
                return obj is TextureSize && Equals((TextureSize)obj);
            }

            public bool Equals(TextureSize other)
            {
                return m_Width == other.m_Width && m_Height == other.m_Height;
            }
        }
    }
}
