/*
 * Counts content requests in flight against a fixed ceiling. Acquire and Release only move the
 * counter, so callers must check HasAvailableCapacity first and pair each Acquire with a Release.
 */
namespace Unity.Cloud.DataStreaming.Processing
{
    class ContentLimiter
    {
        internal const int DefaultMaximumRequests = 20;    // Maximum content requests.

        int m_Count;

        public int MaximumRequests { get; }

        public ContentLimiter() : this(DefaultMaximumRequests) { }

        public ContentLimiter(int maximumRequests)
        {
            m_Count = 0;
            MaximumRequests = maximumRequests;
        }

        /// <summary>
        /// Capacity runs out once the count reaches the ceiling. With the default of 20, the
        /// twenty-first check returns false until a Release.
        /// </summary>
        public bool HasAvailableCapacity() => m_Count < MaximumRequests;

        public void Acquire() => m_Count += 1;

        public void Release() => m_Count -= 1;
    }
}
