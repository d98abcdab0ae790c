using System;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Interface for an observable event.
    /// Adding the event will trigger an action when the event will be raised.
    /// </summary>
    public interface IObservableEvent
    {
        /// <summary>
        /// Add an action to be triggered when the event will be raised.
        /// </summary>
        /// <param name="action">Action to perform.</param>
        public void Subscribe(Action action);

        /// <summary>
        /// Stop to perform the action when the event is raised.
        /// </summary>
        /// <param name="action">Action to be removed.</param>
        public void Unsubscribe(Action action);
    }
    
    /// <summary>
    /// Interface for an observable event with a parameter.
    /// Adding the event will trigger an action when the event will be raised.
    /// </summary>
    public interface IObservableEvent<out T>
    {
        /// <summary>
        /// Add an action to be triggered when the event will be raised.
        /// </summary>
        /// <param name="action">Action to perform.</param>
        public void Subscribe(Action<T> action);

        /// <summary>
        /// Stop to perform the action when the event is raised.
        /// </summary>
        /// <param name="action">Action to be removed.</param>
        public void Unsubscribe(Action<T> action);
    }
}
