/*
 * Simple observer lists used across the streamer: subscribers are called in subscription order,
 * each inside its own try/catch, so a failing action is logged and the rest still run. The generic
 * form remembers the last invoked value and, when replay is enabled, passes it to each new
 * subscriber at once. The non-generic form simply runs the new action.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming
{
    class ObservableEvent : IObservableEvent
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<ObservableEvent>();
        readonly List<Action> m_Actions = new();
        /// <summary>
        /// When true, Subscribe runs the action once immediately, in addition to later Invoke
        /// calls.
        /// </summary>
        readonly bool m_IsActionExecutedOnSubscribe;

        public ObservableEvent(bool isActionExecutedOnSubscribe)
        {
            m_IsActionExecutedOnSubscribe = isActionExecutedOnSubscribe;
        }

        public void Subscribe(Action action)
        {
            Validate.IsNotNull(action, nameof(action));
            // Duplicates are allowed, so subscribing twice calls the action twice per Invoke;
            // Unsubscribe removes only the first occurrence.
            m_Actions.Add(action);

            if (m_IsActionExecutedOnSubscribe)
                TryExecuteAction(action);
        }

        public void Unsubscribe(Action action)
        {
            m_Actions.Remove(action);
        }

        public void Invoke()
        {
            // The list is enumerated directly, so actions must not subscribe or unsubscribe while
            // Invoke is running.
            foreach (var action in m_Actions)
                TryExecuteAction(action);
        }

        static void TryExecuteAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                k_Logger.LogError(e);
            }
        }
    }

    class ObservableEvent<T> : IObservableEvent<T>
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<ObservableEvent<T>>();
        readonly List<Action<T>> m_Actions = new();
        /// <summary>
        /// Holds default(T) until the first Invoke, so a replaying subscription made before then
        /// receives default(T), such as null for reference types.
        /// </summary>
        T m_LastValue;
        bool m_IsActionExecutedOnSubscribe;

        public ObservableEvent(bool isActionExecutedOnSubscribe)
        {
            m_IsActionExecutedOnSubscribe = isActionExecutedOnSubscribe;
        }

        /// <summary>
        /// Changing replay affects only later Subscribe calls; existing subscribers are not called
        /// again.
        /// </summary>
        public void SetIsActionExecutedOnSubscribe(bool val)
        {
            m_IsActionExecutedOnSubscribe = val;
        }

        public void Subscribe(Action<T> action)
        {
            Validate.IsNotNull(action, nameof(action));
            m_Actions.Add(action);

            if (m_IsActionExecutedOnSubscribe)
                TryExecuteAction(action, m_LastValue);
        }

        public void Unsubscribe(Action<T> action)
        {
            m_Actions.Remove(action);
        }

        public void Invoke(T val)
        {
            foreach (var action in m_Actions)
                TryExecuteAction(action, val);
            // Recorded after every action has run, so the value replayed to new subscribers is the
            // one from the most recent Invoke.
            m_LastValue = val;
        }

        static void TryExecuteAction(Action<T> action, T val)
        {
            try
            {
                action(val);
            }
            catch (Exception e)
            {
                k_Logger.LogError(e);
            }
        }
    }
}
