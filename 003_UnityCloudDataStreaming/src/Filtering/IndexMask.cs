using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    /// <summary>
    /// A render target of one index texture's size holding, per index pixel, the highlight colour
    /// and visibility of its instance. It belongs to the generator that made it and goes back to
    /// that generator's pool when released.
    /// </summary>
    internal sealed class IndexMask : RenderTexture
    {
        readonly MaskGenerator m_Owner;
        bool m_Released;

        /// <summary>
        /// Point sampled and linear, so each index pixel reads its own mask value unchanged.
        /// </summary>
        public IndexMask(MaskGenerator owner, int width, int height)
            : base(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
        {
            m_Owner = owner;
            name = nameof(IndexMask);
            filterMode = FilterMode.Point;
            wrapMode = TextureWrapMode.Clamp;
        }

        /// <summary>
        /// Marks the mask as handed to a render object node. Until the next hold, only its first
        /// release returns it to the pool.
        /// </summary>
        internal void Hold()
        {
            m_Released = false;
        }

        /// <summary>
        /// Returns the mask to its generator. A mask shared by the materials of one node is
        /// released once per material, so releases after the first are ignored until the mask is
        /// held again; otherwise the pool would hand it out twice.
        /// </summary>
        public void ReleaseMask()
        {
            if (m_Released)
            {
                return;
            }

            m_Released = true;
            m_Owner.ReleaseMask(this);
        }
    }
}
