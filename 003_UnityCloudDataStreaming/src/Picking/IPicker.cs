/*
 * Casts double-precision rays asynchronously up to a maximum distance, with optional raycast
 * options. It keeps a set of pickables keyed by render object data that callers add, remove and
 * enable or disable.
 */
using System;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Picking
{
    interface IPicker : IDisposable
    {
        Task<RaycastResult> RaycastAsync(DoubleRay ray, double maxDistance);
        Task<RaycastResult> RaycastAsync(DoubleRay ray, double maxDistance, RaycastOptions options);
        void AddPickable(IPresenterModel model, RenderObjectData data);
        void RemovePickable(RenderObjectData data);
        void SetPickableEnabled(RenderObjectData data, bool isVisible);
    }
}
