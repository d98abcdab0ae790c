using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Represents a modification to apply to streamed instances.
    /// </summary>
    public abstract class InstanceModifier
    {
        /// <summary>
        /// Provides access to perform updates directly over underlying streamed instances.
        /// </summary>
        protected IInstanceUpdater InstanceUpdater { get; private set; }

        /// <summary>
        /// Provides access to set the underlying instance updater.
        /// </summary>
        /// <param name="instanceUpdater">Instance updater to used.</param>
        internal void SetInstanceUpdater(IInstanceUpdater instanceUpdater)
        {
            InstanceUpdater = instanceUpdater;
        }

        /// <summary>
        /// Method that is called prior to loading instances on a model stream.
        /// </summary>
        /// <param name="modelStreamId">The model within which instances are being loaded.</param>
        /// <param name="states">List of instance states to be loaded.</param>
        /// <returns> This is an asynchronous operation that can be awaited.</returns>
        public virtual Task LoadAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Method that is called prior to unloading instances on a model stream.
        /// </summary>
        /// <param name="modelStreamId">The model within which instances are being unloaded.</param>
        /// <param name="states">List of instance states to be unloaded.</param>
        /// <returns> This is an asynchronous operation that can be awaited.</returns>
        public virtual Task UnloadAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Method that is called prior to updating the geometric error of instances on a model stream.
        /// </summary>
        /// <param name="modelStreamId">The model within which instance states are being updated.</param>
        /// <param name="states">List of instance states to be updated.</param>
        /// <returns> This is an asynchronous operation that can be awaited.</returns>
        public virtual Task UpdateAsync(ModelStreamId modelStreamId, IEnumerable<InstanceGeometricErrorState> states)
        {
            return Task.CompletedTask;
        }
    }
}
