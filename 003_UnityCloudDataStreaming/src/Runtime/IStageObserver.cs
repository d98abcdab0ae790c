using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Interface to manage observer for the streaming environment
    /// </summary>
    public interface IStageObserver
    {
        /// <summary>
        /// Compute the streaming error specification.
        /// This is a value between 0 and 1, 1 meaning full detail and 0 the lowest detail.
        /// </summary>
        /// <param name="data">Data required to perform the computation.</param>
        public float GetErrorSpecification(ObserverInputData data);
    }
    
    /// <summary>
    /// Collection of observers for the streaming environment
    /// </summary>
    public interface IStageObserverCollection
    {
        /// <summary>
        /// Add a new observer.
        /// </summary>
        /// <param name="observer">Observer to add.</param>
        public void Add(IStageObserver observer);
        
        /// <summary>
        /// Remove an observer.
        /// </summary>
        /// <param name="observer">Observer to remove.</param>
        public void Remove(IStageObserver observer);
    }
}
