namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// This is the main interface for Data Streaming. It is the one that has the ability to create main scenes, called "stages".
    /// </summary>
    public interface IDataStreamer
    {
        /// <summary>
        /// Called when a <see cref="IStage"/> is created.
        /// </summary>
        IObservableEvent<IStage> StageCreated { get; }

        /// <summary>
        /// Called when a <see cref="IStage"/> is destroyed.
        /// </summary>
        IObservableEvent StageDestroyed { get; }

        /// <summary>
        /// Create a new stage. Also see <see cref="Close"/> to close the stage.
        /// </summary>
        /// <param name="settings">The parameters for the newly created Stage.</param>
        IStage Open(DataStreamerSettings settings);

        /// <summary>
        /// Destroy a stage.
        /// </summary>
        void Close();

        /// <summary>
        /// Creates the <see cref="IDataStreamer"/> and initialize it.
        /// </summary>
        /// <returns>The newly created <see cref="IDataStreamer"/>.</returns>
        public static IDataStreamer Create()
        {
            // Each call returns a new streamer; instances are not shared.
            return new DataStreamer();
        }
    }
}
