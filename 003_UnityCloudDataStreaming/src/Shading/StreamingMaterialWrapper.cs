/*
 * Wraps a streaming material so callers can subscribe to material swaps and read back the current
 * mask. SetMask turns on alpha clipping for a non-null mask, writes the mask and its coordinate,
 * and notifies listeners only when the Unity material changed during those calls.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    sealed class StreamingMaterialWrapper : IDisposable
    {
        Action<IStreamingMaterial> m_OnSwapListeners;
        public readonly IStreamingMaterial Material;
        bool m_Disposed;
        Texture m_Mask;

        public StreamingMaterialWrapper(IStreamingMaterial material)
        {
            Material = material;
        }

        ~StreamingMaterialWrapper()
        {
        }

        /// <summary>
        /// The flag is set first and the wrapped material is then disposed; registered listeners
        /// are not removed.
        /// </summary>
        public void Dispose()
        {
            m_Disposed = true;
            Material.Dispose();
        }

        public void AddListener(Action<IStreamingMaterial> listener)
        {
            m_OnSwapListeners += listener;
        }

        public void RemoveListener(Action<IStreamingMaterial> listener)
        {
            m_OnSwapListeners -= listener;
        }

        void UpdateListeners()
        {
            m_OnSwapListeners?.Invoke(Material);
        }

        internal Texture GetMask()
        {
            return m_Mask;
        }

        internal void SetMask(Texture mask, float textureCoord)
        {
            m_Mask = mask;
            // Captured before the setters run, so that a swap they cause can be detected below.
            var prevMaterial = Material.UnityMaterial;
            // A null mask disables alpha clipping, so clearing the mask also clears the clip
            // state.
            Material.SetEnableAlphaClip(mask is not null);
            Material.SetMaskTexture(mask);
            Material.SetMaskTextureCoord(textureCoord);
            if (prevMaterial != Material.UnityMaterial)
            {
                UpdateListeners();
            }
        }
    }
}
