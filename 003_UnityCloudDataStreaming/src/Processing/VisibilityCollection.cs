/*
 * Declares a visibility view holding lists of displayed and hidden render objects, and an executor
 * that applies a list of render object transitions asynchronously with cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface IVisibility
    {
        List<RenderObjectData> DisplayedObjects { get; }
        List<RenderObjectData> HiddenObjects { get; }
    }

    interface IVisibilityExecutor
    {
        Task ChangeVisibilityAsync(List<RenderObjectTransition> renderObjects, CancellationToken token);
    }
}
