using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Presentation;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Executor that is taking the new visibility to be applied. It process it and swap it to the new one.
    /// </summary>
    internal class VisibilityExecutor : IVisibilityExecutor
    {
        readonly IMaskUpdater m_MaskUpdater;
        readonly PresenterNode m_Presenter;
        readonly IPicker m_Picker;
        readonly StreamingSynchronizationContext m_Context;

        /// <summary>
        /// Creates a new <see cref="VisibilityExecutor"/>.
        /// </summary>
        /// <param name="maskUpdater"> The object used to compute masks. </param>
        /// <param name="presenter"> The presenter that notify the <see cref="IVisualElement"/> about their new visibility. </param>
        /// <param name="picker"> The picker receiving the change. </param>
        /// <param name="context"> The main thread context. </param>
        public VisibilityExecutor(IMaskUpdater maskUpdater, PresenterNode presenter, IPicker picker,
            StreamingSynchronizationContext context)
        {
            m_MaskUpdater = maskUpdater;
            m_Presenter = presenter;
            m_Picker = picker;
            m_Context = context;
        }

        /// <inheritdoc />
        public async Task ChangeVisibilityAsync(List<RenderObjectTransition> renderObjects,
            CancellationToken token)
        {
            // Masks are computed first. The swapper is disposed whether the swap succeeds, throws
            // or is cancelled.
            var swapper = await m_MaskUpdater.UpdateMasksAsync(renderObjects, token);
            try
            {
                await SwapMaskAndVisibilityAsync(swapper, renderObjects, token);
            }
            finally
            {
                swapper?.Dispose();
            }
        }

        Task SwapMaskAndVisibilityAsync(IMaskSwapper swapper, List<RenderObjectTransition> renderObjects,
            CancellationToken token)
        {
            // When already on the streaming context, the update runs inline. Otherwise it is
            // posted there and the returned task completes once it has run.
            if (SynchronizationContext.Current != m_Context)
            {
                var tcs = new TaskCompletionSource<bool>();
                m_Context.Post(_ =>
                {
                    // Cancellation is checked when the posted callback runs, not when it is
                    // queued. A cancelled update changes neither masks, presenters nor picking.
                    if (token.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(token);
                        return;
                    }
                    try
                    {
                        UpdateMainThread(swapper, renderObjects);
                        // The bool is unused; the generic TaskCompletionSource is needed on .NET
                        // Standard 2.1.
                        tcs.TrySetResult(false);
                    }
                    catch (Exception e)
                    {
                        // A failed update faults the task, as it would throw when run inline.
                        tcs.TrySetException(e);
                    }
                }, null);
                return tcs.Task;
            }

            UpdateMainThread(swapper, renderObjects);
            return Task.CompletedTask;
        }

        void UpdateMainThread(IMaskSwapper swapper, List<RenderObjectTransition> renderObjects)
        {
            // Mask swap, presenter notification and picking changes happen in one main-thread
            // call, in this order.
            swapper.Swap();
            m_Presenter.ChangeVisibility(renderObjects);
            foreach (var transition in renderObjects)
            {
                // Each object becomes pickable exactly when its transition makes it active.
                m_Picker.SetPickableEnabled(transition.RenderObject, transition.IsActive);
            }
        }
    }
}
