/*
 * Gives callers an IExpansionProvider without naming the concrete type. Each call builds a new
 * ExpansionProviderV2 from the stage transform, model transforms, resource limiter and observers
 * passed in.
 */
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    static class SpatializationFactory
    {
        public static IExpansionProvider CreateExpansionProvider(ITransformValuesAccessor stageTransform, ModelTransformCollection modelTransforms, IResourceLimiter limiter, StageObserverCollection observers)
        {
            return new ExpansionProviderV2(stageTransform, modelTransforms, limiter, observers);
        }
    }
}
