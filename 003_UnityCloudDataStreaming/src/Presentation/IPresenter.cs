/*
 * Creates and destroys presenter models on a given Unity layer, exposes a transform and has an
 * Update step.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Presentation
{
    interface IPresenter : IDisposable
    {
        ITransformValuesAccessor Transform { get; }

        IPresenterModel CreateModel(int unityLayer);
        void DestroyModel(IPresenterModel model);
        void Update();
    }
}
