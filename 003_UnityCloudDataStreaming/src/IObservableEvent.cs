/*
 * An event with two arguments that handlers can subscribe to and unsubscribe from.
 */
using System;

namespace Unity.Cloud.DataStreaming
{
    interface IObservableEvent<out T1, out T2>
    {
        void Subscribe(Action<T1, T2> action);
        void Unsubscribe(Action<T1, T2> action);
    }
}
