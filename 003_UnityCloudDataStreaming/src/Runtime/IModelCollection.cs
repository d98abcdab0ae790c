using System;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Collection of model currently active for streaming.
    /// </summary>
    public interface IModelCollection
    {
        /// <summary>
        /// Call back when a new model has been added to streaming
        /// </summary>
        IObservableEvent<IModelStream> ModelAdded { get; }
        
        /// <summary>
        /// Call back when a model has been removed from streaming.
        /// Content remains available until all streaming requests are over.
        /// </summary>
        IObservableEvent<IModelStream> ModelRemoved { get; }

        /// <summary>
        /// Create and add a model to the active streaming collection.
        /// </summary>
        /// <param name="configure">Action to initialize the model.</param>
        public IModelStream Add(Action<ModelConfigurator> configure);
    
        /// <summary>
        /// Remove a model from the active streaming collection.
        /// </summary>
        /// <param name="model">Model to remove.</param>
        public void Remove(IModelStream model);
    }
}
