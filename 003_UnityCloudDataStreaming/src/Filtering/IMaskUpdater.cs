/*
 * Tracks render objects as they are added and removed. From a list of render object transitions,
 * it asynchronously prepares mask updates and returns an IMaskSwapper for the caller to swap and
 * dispose.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Filtering
{
    interface IMaskUpdater : IInstanceUpdater, IInstanceModifierCollection, System.IDisposable
    {
        void AddRenderObject(RenderObjectData renderObject);
        void RemoveRenderObject(RenderObjectData renderObject);
        Task<IMaskSwapper> UpdateMasksAsync(List<RenderObjectTransition> renderObjects, CancellationToken token);
    }
}
