namespace Unity.Cloud.DataStreaming.Memory
{
    /// <summary>
    /// Builds the concrete memory types, so callers depend only on the interfaces.
    /// </summary>
    static class MemoryFactory
    {
        public static IResourceLimiter CreateResourceLimiter(ResourceRequest maximum)
        {
            return new ResourceLimiter(maximum);
        }

        /// <summary>
        /// Counts the resources acquired against a maximum of each kind. Acquire always counts, so a release can
        /// follow it; TryAcquire counts only what fits.
        /// </summary>
        sealed class ResourceLimiter : IResourceLimiter
        {
            const long k_TriangleEstimate = 65536;
            const long k_VertexEstimate = 65536;

            readonly object m_Lock = new object();
            readonly ResourceRequest m_Maximum;
            ResourceRequest m_Used;

            public ResourceLimiter(ResourceRequest maximum)
            {
                m_Maximum = maximum;
            }

            public ResourceRequest ResourceEstimatePerRequest { get; } = new ResourceRequest(k_TriangleEstimate, k_VertexEstimate, IResourceLimiter.TexelEstimate);

            public bool CanAcquire(ResourceRequest request)
            {
                lock (m_Lock)
                {
                    return Fits(m_Used + request);
                }
            }

            public bool TryAcquire(ResourceRequest request)
            {
                lock (m_Lock)
                {
                    if (!Fits(m_Used + request))
                        return false;
                    m_Used += request;
                    return true;
                }
            }

            public void Acquire(ResourceRequest request)
            {
                lock (m_Lock)
                {
                    m_Used += request;
                }
            }

            public void Release(ResourceRequest request)
            {
                lock (m_Lock)
                {
                    m_Used -= request;
                }
            }

            bool Fits(ResourceRequest total)
            {
                return total.Triangles <= m_Maximum.Triangles && total.Vertices <= m_Maximum.Vertices && total.Texels <= m_Maximum.Texels;
            }
        }
    }
}
