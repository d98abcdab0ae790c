using Unity.Cloud.DataStreaming.Memory;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Encapsulates configuration for a <see cref="IResourceLimiter"/>. 
    /// </summary>
    public class ResourceLimiterBuilder
    {
        /// <summary>
        /// Each limit defaults to long.MaxValue, so any limit that is never set does not restrict
        /// loading.
        /// </summary>
        long m_MaxTriangleCount = long.MaxValue;
        long m_MaxVertexCount = long.MaxValue;
        long m_MaxTexelCount = long.MaxValue;

        internal ResourceLimiterBuilder() { }

        /// <summary>
        /// Max loaded triangles. Default is unlimited.
        /// </summary>
        public ResourceLimiterBuilder SetMaxTriangleCount(long maxTriangleCount)
        {
            m_MaxTriangleCount = maxTriangleCount;
            return this;
        }

        /// <summary>
        /// Max loaded vertices. Default is unlimited.
        /// </summary>
        public ResourceLimiterBuilder SetMaxVertexCount(long maxVertexCount)
        {
            m_MaxVertexCount = maxVertexCount;
            return this;
        }

        /// <summary>
        /// Max loaded texels. Default is unlimited.
        /// </summary>
        public ResourceLimiterBuilder SetMaxTexelCount(long maxTexelCount)
        {
            m_MaxTexelCount = maxTexelCount;
            return this;
        }

        /// <summary>
        /// Builds the <see cref="IResourceLimiter"/>.
        /// </summary>
        /// <returns>An implementation of an <see cref="IResourceLimiter"/>.</returns>
        internal IResourceLimiter Build()
        {
            // The three limits are passed in the order triangles, vertices, texels.
            return MemoryFactory.CreateResourceLimiter(new ResourceRequest(m_MaxTriangleCount, m_MaxVertexCount, m_MaxTexelCount));
        }
    }
}
