namespace Unity.Cloud.DataStreaming.Memory
{
    interface IResourceLimiter
    {
        // This is an estimate since the actual size might depend on compression settings from the glb.
        public const long TexelEstimate = 1048576;

        /// <summary>
        /// Estimate size of a typical request. This is typically used to ensure a request can be made before acquiring.
        /// </summary>
        ResourceRequest ResourceEstimatePerRequest { get; }

        /// <summary>
        /// Can the provided resources be acquired.
        /// </summary>
        /// <param name="request">Requested triangles, vertices, and texels.</param>
        bool CanAcquire(ResourceRequest request);

        /// <summary>
        /// Attempts to acquire resources.
        /// </summary>
        /// <param name="request">Requested triangles, vertices, and texels.</param>
        /// <returns>True if success, false if out of resources.</returns>
        bool TryAcquire(ResourceRequest request);

        /// <summary>
        /// Acquires the requested resources.
        /// </summary>
        /// <param name="request">Requested triangles, vertices, and texels.</param>
        void Acquire(ResourceRequest request);

        /// <summary>
        /// Releases a previously acquired resource request.
        /// </summary>
        /// <param name="request">Requested triangles, vertices, and texels.</param>
        void Release(ResourceRequest request);
    }
}
