/*
 * Builds the default decoder, a StreamingDecoder. Every argument is forwarded unchanged in the
 * order that constructor takes them, and a newly built ContentLimiter is inserted as its fourth
 * argument. Because the limiter is created inside the call, each decoder made here gets its own
 * ContentLimiter instance and callers never supply one. To use a different limiter or decoder
 * type, this is the single place to change.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Decoding
{
    static class DecodingFactory
    {
        public static DataSourceDecoder CreateDefaultDecoder(DataSourceCollection dataSources,
            ModelTransformCollection modelTransforms,
            StreamingMaterialFactory materialFactory,
            IReadOnlyCollection<IStageObserver> observers,
            InstanceModifierCollection instanceModifiers,
            IResourceLimiter resourceLimiter,
            ITransformValuesAccessor stageTransform,
            ITaskManager taskManager,
            ActionRef<RenderObjectCommand> outputAction)
        {
            return new StreamingDecoder(
                dataSources,
                modelTransforms,
                materialFactory,
                new ContentLimiter(),
                observers,
                instanceModifiers,
                resourceLimiter,
                stageTransform,
                taskManager,
                outputAction);
        }
    }
}
