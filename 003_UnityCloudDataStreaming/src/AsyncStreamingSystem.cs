/*
 * Drives a processor from the main thread once per frame. ProcessFrame installs a streaming
 * synchronization context and runs presenter upkeep. It starts a new processor run when the
 * previous task has finished, then drains queued main-thread continuations until the time budget
 * is spent. Runs that don't finish synchronously are bracketed by OnBeginProcessing and
 * OnEndProcessing. Dispose cancels the shared token, drains queued work under the context, and
 * then disposes the presenter and processor; the finalizer logs an error if Dispose was skipped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.DataStreaming.Presentation;

namespace Unity.Cloud.DataStreaming
{
    sealed partial class AsyncStreamingSystem : IStreamingSystem
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<AsyncStreamingSystem>();

        public event Action OnBeginProcessing;

        public event Action OnEndProcessing;

        /// <summary>
        /// Restarted at the start of every frame; its elapsed time is compared with
        /// m_MainThreadTimeLimit to cap main-thread work.
        /// </summary>
        readonly Stopwatch m_Stopwatch = new();
        /// <summary>
        /// One token source for the system's whole lifetime, cancelled only in Dispose, so every
        /// processor run and idle wait shares it.
        /// </summary>
        readonly CancellationTokenSource m_Cts = new();

        readonly PresenterNode m_Presenter;
        readonly IProcessor m_Processor;
        readonly IStageManager m_StageManager;

        readonly StreamingSynchronizationContext m_Context;
        readonly TimeSpan m_MainThreadTimeLimit;

        bool m_Disposed;
        Task m_ProcessorTask;

        public AsyncStreamingSystem(
            PresenterNode presenterNode,
            IProcessor processor,
            IStageManager stageManager,
            StreamingSynchronizationContext context,
            TimeSpan mainThreadTimeLimit)
        {
            m_Presenter = presenterNode;
            m_Processor = processor;
            m_StageManager = stageManager;
            m_Context = context;
            m_MainThreadTimeLimit = mainThreadTimeLimit;
        }

        ~AsyncStreamingSystem()
        {
            if (!m_Disposed)
                k_Logger.LogError("StreamingSystem has not been disposed, " +
                    "this will result in undefined behaviour");
            // With disposing false only the flag is set, so the finalizer thread never touches the
            // presenter, processor or context.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (m_Disposed)
                return;

            if (disposing)
            {
                // The context is set before cancelling, so continuations triggered by cancellation
                // can be queued on it and then run by the drain loop below.
                m_Context.SetContext();
                m_Cts.Cancel();
                // Allow some process to be executed with the proper context
                while (m_Context.ScheduleMainThread)
                    m_Context.MainThreadProcess();
                m_Context.ResetContext();

                m_Presenter.Dispose();
                m_Processor.Dispose();
            }

            m_Disposed = true;
        }

        public async Task<bool> WaitIdleStateAsync(CancellationToken token)
        {
            // The loop returns only false; each successful idle wait loops back to wait for model
            // initialization and idle state again.
            while (true)
            {
                await m_StageManager.WaitModelsInitializedAsync();
                var ok = await m_Processor.WaitIdleStateAsync(token);

                // Since the execution state is reset once processing is done
                // We will need to wait again to ensure that processing is really over
                if (!ok)
                    return false;
            }
        }

        public void ProcessFrame()
        {
            ProfilerCounter.Tick();

            m_Stopwatch.Restart();

            m_Context.SetContext();

            // Exceptions from upkeep or processing are logged, using the inner exception when
            // there is one, rather than thrown into Unity's update; finally always resets the
            // context.
            try
            {
                m_Presenter.MainThreadUpKeep();
                TimeLimitedProcess();
            }
            catch(Exception e)
            {
                k_Logger.LogError(e.InnerException ?? e);
            }
            finally
            {
                m_Context.ResetContext();
            }
        }

        bool TimerHasExpired()
        {
            return m_Stopwatch.Elapsed >= m_MainThreadTimeLimit;
        }

        void TimeLimitedProcess()
        {
            // A new run starts only when no task exists or the last one finished; a faulted run is
            // logged first and then replaced.
            if (m_ProcessorTask is null || m_ProcessorTask.IsCompleted)
            {
                if (m_ProcessorTask is {IsFaulted : true})
                {
                    k_Logger.LogError(m_ProcessorTask.Exception?.InnerException ?? m_ProcessorTask.Exception);
                }

                m_ProcessorTask = m_Processor.ExecuteAsync(m_Cts.Token);

                // If ExecuteAsync completed synchronously, neither OnBeginProcessing nor
                // OnEndProcessing fires for that run.
                if (!m_ProcessorTask.IsCompleted)
                {
                    OnBeginProcessing?.Invoke();
                    // Not awaited: OnEndProcessing is raised once the processor reports idle,
                    // independently of this frame.
                    _ = SignalIdleStateAsync(m_Cts.Token);
                }
            }

            // Execute as many scheduled processing as possible within the time limit
            bool processed;

            do
            {
                processed = false;

                // Length is read once, so one pass handles only the items queued before it. For
                // example, with 3 queued items that each schedule one more, the pass runs 3, and
                // the do-while repeats because processed is true.
                var length = m_Context.Length;
                while (m_Context.ScheduleMainThread && length-- > 0)
                {
                    m_Context.MainThreadProcess();
                    processed = true;

                    // The timer is checked after each item, so at least one queued item runs per
                    // frame even with a zero limit.
                    if (TimerHasExpired())
                        return;
                }

            } while (processed);
        }

        async Task SignalIdleStateAsync(CancellationToken token)
        {
            await m_Processor.WaitIdleStateAsync(token);
            OnEndProcessing?.Invoke();
        }
    }
}
