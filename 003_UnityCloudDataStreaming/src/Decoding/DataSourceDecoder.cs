using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Decoding
{
    /// <summary>
    /// Base for decoders. The state moves through Idle, Evaluating, Processing and Processed, and
    /// each change notifies subscribers once.
    /// </summary>
    abstract class DataSourceDecoder : IDisposable
    {
        State m_State;

        public enum State
        {
            Idle,
            Evaluating,
            Processing,
            Processed,
        }

        public event Action<State> StateChanged;

        protected DataSourceDecoder(int outputCount)
        {
        }

        public abstract bool ScheduleMainThread { get; }
        public abstract void MainThreadUpKeep();
        public abstract void MainThreadProcess();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void ChangeState(State state)
        {
            // Setting the current state again raises no event.
            if (state == m_State)
            {
                return;
            }

            m_State = state;
            StateChanged?.Invoke(state);
        }

        public abstract bool IsProcessing { get; }

        protected abstract void Dispose(bool dispose);

        /// <summary>
        /// Add data to decode in the worker thread.
        /// </summary>
        public abstract void AddDataSource(ModelSource source);

        /// <summary>
        /// Mark some model as no longer used.
        /// </summary>
        /// <param name="model">The model to remove.</param>
        public abstract void MarkModelStreamForRemoval(ModelStream model);

        /// <summary>
        /// Get the boundaries of a list of instances. Using the streamIds allows the <see cref="DataSourceDecoder"/> to only load the necessary models.
        /// </summary>
        /// <param name="streamIds">The stream id to get the boundaries from.</param>
        public abstract Task<List<ModelBounds>> GetBoundsAsync(List<ModelStreamId> streamIds);
    }
}
