namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// The current state of streaming.
    /// </summary>
    public readonly struct StreamingState
    {
        /// <summary>
        /// Internal so only the streamer reports state; callers read it from the
        /// StreamingStateChanged event.
        /// </summary>
        internal StreamingState(bool isStreamingInProgress)
        {
            IsStreamingInProgress = isStreamingInProgress;
        }

        /// <summary>
        /// True if the streamer is actively streaming data.
        /// </summary>
        public bool IsStreamingInProgress { get; }
    }
}
