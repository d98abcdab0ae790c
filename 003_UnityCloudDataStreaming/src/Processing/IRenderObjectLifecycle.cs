/*
 * Declares asynchronous, cancellable hooks that receive a render object's data after it is created
 * and when it is being destroyed.
 */
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface IRenderObjectLifecycle
    {
        Task ExecuteOnRenderObjectCreatedAsync(RenderObjectData renderObject, CancellationToken token);
        Task ExecuteOnRenderObjectDestroyingAsync(RenderObjectData renderObject, CancellationToken token);
    }
}
