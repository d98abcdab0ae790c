/*
 * Builds the processing components and returns them behind their interfaces, so callers never name
 * the concrete Processor, NodeLoader, VisibilityExecutor or UriLoader types.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Provider;

namespace Unity.Cloud.DataStreaming.Processing
{
    static class ProcessingFactory
    {
        public static IProcessor CreateExpansionProcessor(
            IExpansionProvider batchProvider,
            INodeLoader nodeLoader,
            IVisibilityExecutor visibilityExecutor)
        {
            // The batch provider becomes the processor's expansion source.
            return new Processor(batchProvider, nodeLoader, visibilityExecutor);
        }

        public static INodeLoader CreateNodeLoader(
            IMaskUpdater maskUpdater,
            PresenterNode presenter,
            IPicker picker,
            ITaskRunner runner)
        {
            // Each call wraps a new RenderObjectLifecycle built from the mask updater, presenter,
            // picker and task runner.
            return new NodeLoader(new RenderObjectLifecycle(maskUpdater, presenter, picker, runner));
        }

        public static IVisibilityExecutor CreateVisibilityExecutor(
            PresenterNode presenter,
            StreamingSynchronizationContext context,
            IMaskUpdater maskUpdater,
            IPicker picker)
        {
            // The constructor takes the mask updater first and the context last, unlike this
            // method's parameter order.
            return new VisibilityExecutor(maskUpdater, presenter, picker, context);
        }

        public static IUriLoader CreateUriLoader(
            IResourceProvider provider,
            List<LoaderRegistry> loaders)
        {
            return new UriLoader(provider, loaders);
        }
    }
}
