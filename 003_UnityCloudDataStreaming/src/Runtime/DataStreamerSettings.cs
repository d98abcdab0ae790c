/*
 * Carries stage options as read-only fields: a main-thread time limit, a resource limiter, a
 * default layer and an optional material factory. Both constructors are non-public, so only this
 * assembly can build instances.
 */
using System;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Runtime
{
    public class DataStreamerSettings
    {
        internal readonly TimeSpan MainThreadTimeLimit;
        internal readonly IResourceLimiter ResourceLimiter;
        internal readonly int DefaultLayer;
        internal readonly StreamingMaterialFactory MaterialFactory;

        DataStreamerSettings() { }

        internal DataStreamerSettings(TimeSpan mainThreadTimeLimit, IResourceLimiter resourceLimiter, int defaultLayer, StreamingMaterialFactory materialFactory = null)
        {
            MainThreadTimeLimit = mainThreadTimeLimit;
            ResourceLimiter = resourceLimiter;
            DefaultLayer = defaultLayer;
            // Null when no factory is passed.
            MaterialFactory = materialFactory;
        }
    }
}
