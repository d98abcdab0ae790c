using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Class to apply changes to a set of instances.
    /// </summary>
    public interface IInstanceUpdater
    {
        /// <summary>
        /// Highlight a set of instances.
        /// </summary>
        /// <param name="modelStreamId">Instance identified.</param>
        /// <param name="instances">List of instances.</param>
        /// <param name="highlight">Color to apply to all the instances.</param>
        public void SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight);
        
        /// <summary>
        /// Change the visibility of a set of instances
        /// </summary>
        /// <param name="modelStreamId">Instance identifier.</param>
        /// <param name="instances">List of instances</param>
        /// <param name="visibility">True for active, false for inactive</param>
        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility);
        
        /// <summary>
        /// Change the visibility of a set of instances.
        /// Action will be performed and executed on the next update.
        /// </summary>
        /// <param name="modelStreamId">Instance identifier.</param>
        /// <param name="instances">List of instances.</param>
        /// <param name="visibility">True for active, false for inactive.</param>
        /// <param name="completed">Action to be executed once the visibility change has been completed.</param>
        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Action completed);

        /// <summary>
        /// These internal overloads take a Func&lt;Task&gt; in place of the public Action callback,
        /// so the caller can supply asynchronous work.
        /// </summary>
        internal void SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight, Func<Task> func);
        internal void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Func<Task> func);
        
        /// <summary>
        /// OnLoad, OnUnload and OnUpdateVisibility key render objects by RenderObjectId, while the
        /// public methods use ModelStreamId and InstanceId.
        /// </summary>
        internal void OnLoad(RenderObjectId id, RenderObjectData data);
        internal void OnUnload(RenderObjectId id);
        internal void OnUpdateVisibility(RenderObjectId id, bool visibility);
        /// <summary>
        /// Update takes one model id, so it acts on one model per call.
        /// </summary>
        internal void Update(ModelStreamId id);
    }
}
