using System;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Creates settings for a <see cref="ModelStreamer"/>.  The data object is represented by <see cref="DataStreamerSettings"/>.
    /// </summary>
    /// <example>
    /// The following configures and creates data streamer settings with a 10 millisecond main thread time limit,
    /// both a decoding and presentation limit of 1 millisecond, a maximum 2048 MB memory limit, 24 maximum observer
    /// count, 1000 maximum requests, and "Ignore Raycast" layer.
    /// <code>
    /// var settings = new DataStreamerSettingsBuilder()
    ///     .SetMainThreadTimeLimit(TimeSpan.FromMilliseconds(10))
    ///     .SetDefaultLayer(2)
    ///     .ConfigureDefaultResourceLimiter(limiter =&gt; limiter
    ///         .SetDecodingTimeLimit(TimeSpan.FromMilliseconds(1))
    ///         .SetPresentationTimeLimit(TimeSpan.FromMilliseconds(1))
    ///         .SetMemoryLimit(2048)
    ///         .SetMaxObserverCount(24)
    ///         .SetMaxRequests(1_000))
    ///     .Build();
    /// </code>
    /// </example>
    public sealed class DataStreamerSettingsBuilder
    {
        /// <summary>
        /// Per-cycle main-thread budget in milliseconds; values below the 1 ms minimum are
        /// rejected.
        /// </summary>
        static readonly TimeSpan k_DefaultMainThreadTimeLimit = TimeSpan.FromMilliseconds(12);
        static readonly TimeSpan k_MinimumMainThreadTimeLimit = TimeSpan.FromMilliseconds(1);
        /// <summary>
        /// Unity supports layers 0 through 31, so these bounds match.
        /// </summary>
        const int k_MinimumLayer = 0;
        const int k_MaximumLayer = 31;
        const int k_DefaultLayer = 0;

        TimeSpan m_MainThreadTimeLimit;
        IResourceLimiter m_ResourceLimiter;
        ResourceLimiterBuilder m_ResourceLimiterBuilder;
        int m_DefaultLayer;
        /// <summary>
        /// Stays null unless SetMaterialFactory is called; Build passes it through as it is.
        /// </summary>
        StreamingMaterialFactory m_MaterialFactory;

        /// <summary>
        /// Private, so builders come only from CreateDefaultBuilder or the public constructor shown
        /// in the example.
        /// </summary>
        DataStreamerSettingsBuilder(TimeSpan mainThreadTimeLimit,
            IResourceLimiter resourceLimiter,
            int defaultLayer)
        {
            m_MainThreadTimeLimit = mainThreadTimeLimit;
            m_ResourceLimiter = resourceLimiter;
            m_DefaultLayer = defaultLayer;
        }

        /// <summary>
        /// Create default model streamer settings builder.
        /// </summary>
        /// <returns>Default model settings.</returns>
        public static DataStreamerSettingsBuilder CreateDefaultBuilder()
        {
            // The default builder starts with a ready-built default limiter and no limiter
            // builder.
            return new DataStreamerSettingsBuilder(
                k_DefaultMainThreadTimeLimit,
                new ResourceLimiterBuilder().Build(),
                k_DefaultLayer);
        }

        /// <summary>
        /// Sets the main thread limit per cycle.
        /// </summary>
        /// <param name="maxTimePerCycle">The maximum amount of time that should be consumed per cycle. Defaults to 12 ms.</param>
        /// <returns>The resulting instance</returns>
        /// <exception cref="ArgumentException">
        /// <para>Thrown when <paramref name="maxTimePerCycle"/> is less than 1 ms, for example:</para>
        /// <para>- <see cref="TimeSpan.Zero"/></para>
        /// <para>- <see cref="TimeSpan.MinValue"/></para>
        /// </exception>
        public DataStreamerSettingsBuilder SetMainThreadTimeLimit(TimeSpan maxTimePerCycle)
        {
            // Rejects budgets below 1 ms, which includes zero and negative spans.
            Validate.IsGreaterOrEqual(maxTimePerCycle, k_MinimumMainThreadTimeLimit, nameof(maxTimePerCycle));
            m_MainThreadTimeLimit = maxTimePerCycle;
            return this;
        }
        
        /// <summary>
        /// Configures the default layer used for newly added elements.
        /// </summary>
        /// <param name="layer">The layer with a value between 0 (inclusive) and 31 (inclusive)</param>
        /// <returns>The resulting instance</returns>
        public DataStreamerSettingsBuilder SetDefaultLayer(int layer)
        {
            Validate.IsBetweenOrEqual(layer, k_MinimumLayer, k_MaximumLayer, nameof(layer));
            m_DefaultLayer = layer;
            return this;
        }

        /// <summary>
        /// Sets the material creation factory to a custom material factory.
        /// Use this when you want a custom material implementation for advanced usages.
        /// </summary>
        /// <param name="materialFactory">The custom material factory to use.</param>
        /// <returns>The resulting instance</returns>
        public DataStreamerSettingsBuilder SetMaterialFactory(StreamingMaterialFactory materialFactory)
        {
            // No null check; null is stored and passed on to the settings.
            m_MaterialFactory = materialFactory;
            return this;
        }
        
        /// <summary>
        /// Configures the default resource limiter.
        /// If this method is called, a custom <see cref="IResourceLimiter"/> will be ignored
        /// when <see cref="DataStreamerSettings"/> are built.
        /// </summary>
        /// <param name="configurator">A configuration method with the <see cref="ResourceLimiterBuilder"/> instance as parameter.</param>
        /// <returns>The resulting instance</returns>
        public DataStreamerSettingsBuilder ConfigureDefaultResourceLimiter(Action<ResourceLimiterBuilder> configurator)
        {
            // Clearing the stored limiter makes the builder win, as the remarks promise. Each call
            // starts a fresh builder, so earlier configuration is discarded.
            m_ResourceLimiter = null;
            m_ResourceLimiterBuilder = new ResourceLimiterBuilder();
            // The configurator runs immediately against the new builder; its limiter is built
            // later, in Build.
            configurator.Invoke(m_ResourceLimiterBuilder);
            return this;
        }

        /// <summary>
        /// Builds and returns data streamer settings based on the configured values.
        /// </summary>
        /// <returns>A new data streamer settings instance.</returns>
        public DataStreamerSettings Build()
        {
            IResourceLimiter limiter = m_ResourceLimiter;
            // A configured builder takes precedence over the stored limiter.
            if (m_ResourceLimiterBuilder != null)
            {
                limiter = m_ResourceLimiterBuilder.Build();
            }
            
            return new DataStreamerSettings(m_MainThreadTimeLimit, limiter, m_DefaultLayer, m_MaterialFactory);
        }
    }
}
