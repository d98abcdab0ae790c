using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Filtering
{
    /// <summary>
    /// What the cache keeps for one instance of a model: the command its next batch sends, the
    /// finest geometric error of the render objects holding it, those render objects, its mask
    /// state and the callbacks waiting for its next highlight or visibility change to be applied.
    /// One state is shared by every render object that holds the instance, so it is a class.
    /// </summary>
    internal sealed class InstanceState
    {
        public CommandType CommandType { get; set; }

        public float GeometricError { get; set; }

        /// <summary>
        /// Every loaded render object that contains the instance; empty once the last one unloads.
        /// </summary>
        public List<RenderObjectId> Roots { get; set; }

        public IMaskState State { get; set; }

        /// <summary>
        /// Null when nothing waits; taken and cleared when the post tasks are collected.
        /// </summary>
        public Func<Task> OnHighlight { get; set; }

        public Func<Task> OnVisibility { get; set; }
    }
}
