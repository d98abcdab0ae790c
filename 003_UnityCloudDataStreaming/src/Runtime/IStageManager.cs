/*
 * Declares asynchronous stage management. It creates a stream from a model source, destroys a
 * stream, waits until models are initialized, and queries world bounds for a list of stream ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Runtime
{
    interface IStageManager
    {
        Task InstantiateStreamAsync(ModelSource source);
        Task DestroyStreamAsync(ModelStream stream);
        Task WaitModelsInitializedAsync();
        Task<List<ModelBounds>> GetWorldBoundsAsync(List<ModelStreamId> streamIds);
    }
}
