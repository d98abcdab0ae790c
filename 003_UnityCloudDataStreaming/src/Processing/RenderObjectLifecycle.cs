/*
 * Registers and unregisters a render object with the mask updater, presenter and picker as it is
 * created or destroyed. Mask updater calls run at once on the calling thread. Presenter and picker
 * work is scheduled on the main thread through the task runner, and the returned task tracks that
 * work. Creation builds the presenter object before registering it as pickable, and destruction
 * removes the presenter object and then the pickable.
 */
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Scheduling;

namespace Unity.Cloud.DataStreaming.Processing
{
    internal class RenderObjectLifecycle : IRenderObjectLifecycle
    {
        readonly IMaskUpdater m_MaskUpdater;
        readonly PresenterNode m_Presenter;
        readonly IPicker m_Picker;
        readonly ITaskRunner m_Runner;

        public RenderObjectLifecycle(IMaskUpdater maskUpdater, PresenterNode presenter, IPicker picker, ITaskRunner runner)
        {
            m_MaskUpdater = maskUpdater;
            m_Presenter = presenter;
            m_Picker = picker;
            m_Runner = runner;
        }

        public Task ExecuteOnRenderObjectCreatedAsync(RenderObjectData renderObject, CancellationToken token)
        {
            // Add render object to the mask updater that is responsible for updating on-the-fly
            // mask generation of render objects.
            m_MaskUpdater.AddRenderObject(renderObject);

            return m_Runner.Run(() =>
            {
                // The picker is given the presenter object just created together with the render
                // object, so creation must come first.
                var presenterObject = m_Presenter.CreatePresenterObject(renderObject);
                m_Picker.AddPickable(presenterObject, renderObject);
            }, TaskConstraint.MainThread, token);
        }

        public Task ExecuteOnRenderObjectDestroyingAsync(RenderObjectData renderObject, CancellationToken token)
        {
            // Removes render object from the mask updater that is responsible for updating on-the-fly
            // mask generation of render objects.
            m_MaskUpdater.RemoveRenderObject(renderObject);

            return m_Runner.Run(() =>
            {
                m_Presenter.DestroyPresenterObject(renderObject);
                m_Picker.RemovePickable(renderObject);
            }, TaskConstraint.MainThread, token);
        }
    }
}
