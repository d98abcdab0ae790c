using System.Collections.Concurrent;
using System.Threading;

namespace Unity.Cloud.DataStreaming
{
    /// <summary>
    /// Queues the work posted to it from any thread; the main thread runs it one item at a time with
    /// <see cref="MainThreadProcess"/>, within the frame's time limit. While set, it is the current synchronization
    /// context, so continuations of awaited tasks come back to the main thread.
    /// </summary>
    internal sealed class StreamingSynchronizationContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        SynchronizationContext m_Previous;

        /// <summary>
        /// Whether work is waiting to run on the main thread.
        /// </summary>
        public bool ScheduleMainThread => !m_Queue.IsEmpty;

        /// <summary>
        /// The number of items waiting.
        /// </summary>
        public int Length => m_Queue.Count;

        public override void Post(SendOrPostCallback d, object state)
        {
            m_Queue.Enqueue((d, state));
        }

        /// <summary>
        /// Runs the oldest waiting item, if any.
        /// </summary>
        public void MainThreadProcess()
        {
            if (m_Queue.TryDequeue(out var item))
                item.Callback(item.State);
        }

        /// <summary>
        /// Makes this the current synchronization context of the calling thread.
        /// </summary>
        public void SetContext()
        {
            m_Previous = Current;
            SetSynchronizationContext(this);
        }

        /// <summary>
        /// Gives the calling thread back the context it had before <see cref="SetContext"/>.
        /// </summary>
        public void ResetContext()
        {
            SetSynchronizationContext(m_Previous);
            m_Previous = null;
        }
    }
}
