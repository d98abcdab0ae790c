using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming
{
    /// <summary>
    /// Announces the stage of a streamer. While a stage is open, a late subscriber to
    /// <see cref="StageCreated"/> gets it at once; once it is closed, subscribers wait for the next one.
    /// </summary>
    internal sealed class StageEvents
    {
        readonly ObservableEvent<IStage> m_StageCreated = new(false);
        readonly ObservableEvent m_StageDestroyed = new(false);

        public IObservableEvent<IStage> StageCreated => m_StageCreated;

        public IObservableEvent StageDestroyed => m_StageDestroyed;

        /// <summary>
        /// Raises <see cref="StageCreated"/> for a stage, or <see cref="StageDestroyed"/> for null.
        /// </summary>
        public void SetActiveStage(IStage stage)
        {
            if (stage != null)
            {
                m_StageCreated.Invoke(stage);
                m_StageCreated.SetIsActionExecutedOnSubscribe(true);
            }
            else
            {
                m_StageCreated.SetIsActionExecutedOnSubscribe(false);
                m_StageDestroyed.Invoke();
            }
        }
    }
}
