/*
 * Wraps a Dictionary and raises key, value and pair events whenever an entry is added or removed.
 * Each of the six events keeps its own list of handlers and a delegate that reads the live
 * dictionary. When a handler subscribes, it is first given every current entry, and then each
 * later change. Add raises the key, value and pair events in that order, and Remove raises them in
 * reverse. Exceptions thrown by handlers are logged and swallowed, so one failing handler does not
 * stop the others or undo the change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Utilities
{
    class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<ObservableDictionary<TKey, TValue>>();

        readonly Dictionary<TKey, TValue> m_Data = new();
        readonly CollectionEvent<TKey> m_KeyAddedEvent;
        readonly CollectionEvent<TKey> m_KeyRemovedEvent;
        readonly CollectionEvent<TValue> m_ValueAddedEvent;
        readonly CollectionEvent<TValue> m_ValueRemovedEvent;
        readonly CollectionPairEvent m_PairAddedEvent;
        readonly CollectionPairEvent m_PairRemovedEvent;

        public ObservableDictionary()
        {
            // The lambdas read m_Data each time they run, so the catch-up a new subscriber
            // receives reflects the entries present when Subscribe is called, not those present at
            // construction.
            m_KeyAddedEvent = new(() => m_Data.Keys);
            m_KeyRemovedEvent = new(() => m_Data.Keys);
            m_ValueAddedEvent = new(() => m_Data.Values);
            m_ValueRemovedEvent = new(() => m_Data.Values);
            m_PairAddedEvent = new(() => m_Data);
            m_PairRemovedEvent = new(() => m_Data);
        }

        public IObservableEvent<TKey> KeyAdded => m_KeyAddedEvent;
        public IObservableEvent<TKey> KeyRemoved => m_KeyRemovedEvent;
        public IObservableEvent<TValue> ValueAdded => m_ValueAddedEvent;
        public IObservableEvent<TValue> ValueRemoved => m_ValueRemovedEvent;
        public IObservableEvent<TKey, TValue> EntryAdded => m_PairAddedEvent;
        public IObservableEvent<TKey, TValue > EntryRemoved => m_PairRemovedEvent;

        /// <summary>
        /// Dictionary.Add throws on a duplicate key before any event fires, so observers never see
        /// an insert that failed.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            m_Data.Add(key, value);
            m_KeyAddedEvent.Invoke(key);
            m_ValueAddedEvent.Invoke(value);
            m_PairAddedEvent.Invoke(key, value);
        }

        public bool ContainsKey(TKey key)
        {
            return m_Data.ContainsKey(key);
        }

        public bool ContainsValue(TValue value)
        {
            return m_Data.ContainsValue(value);
        }

        /// <summary>
        /// A missing key returns without raising anything. ValueRemoved fires for each removed
        /// entry even if another key still maps to an equal value.
        /// </summary>
        public void Remove(TKey key)
        {
            if (!m_Data.Remove(key, out var value))
            {
                return;
            }

            m_PairRemovedEvent.Invoke(key, value);
            m_ValueRemovedEvent.Invoke(value);
            m_KeyRemovedEvent.Invoke(key);
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, as it does on the underlying dictionary.
        /// </summary>
        public TValue this[TKey key] => m_Data[key];

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return m_Data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        class CollectionEvent<T> : IObservableEvent<T>
        {
            readonly Func<IEnumerable<T>> m_GetEnumerable;
            readonly List<Action<T>> m_Actions = new();

            public CollectionEvent(Func<IEnumerable<T>> getEnumerable)
            {
                m_GetEnumerable = getEnumerable;
            }

            /// <summary>
            /// The handler is stored before the catch-up runs, and the catch-up walks the live
            /// dictionary. A handler that adds or removes entries during that walk makes the next
            /// enumeration step throw out of Subscribe. Subscribing the same delegate twice makes
            /// it run twice per change.
            /// </summary>
            public void Subscribe(Action<T> action)
            {
                Validate.IsNotNull(action, nameof(action));

                m_Actions.Add(action);

                foreach (var value in m_GetEnumerable())
                {
                    TryExecuteAction(action, value);
                }
            }

            public void Unsubscribe(Action<T> action)
            {
                // List.Remove drops only the first matching delegate, so a delegate subscribed
                // twice needs two calls to be removed.
                m_Actions.Remove(action);
            }

            public void Invoke(T value)
            {
                // A snapshot, so a handler can subscribe or unsubscribe while the event runs.
                foreach (var action in m_Actions.ToArray())
                {
                    TryExecuteAction(action, value);
                }
            }

            /// <summary>
            /// Catches every exception, including those thrown during the catch-up in Subscribe,
            /// and logs it through the dictionary's shared static logger.
            /// </summary>
            static void TryExecuteAction(Action<T> action, T value)
            {
                try
                {
                    action(value);
                }
                catch (Exception e)
                {
                    k_Logger.LogError(e);
                }
            }
        }

        class CollectionPairEvent : IObservableEvent<TKey, TValue>
        {
            readonly Func<IEnumerable<KeyValuePair<TKey, TValue>>> m_GetEnumerable;
            readonly List<Action<TKey, TValue>> m_Actions = new();

            public CollectionPairEvent(Func<IEnumerable<KeyValuePair<TKey, TValue>>> getEnumerable)
            {
                m_GetEnumerable = getEnumerable;
            }

            /// <summary>
            /// Gives existing entries to a new handler in the same way as the single-value event,
            /// passing each key together with its value.
            /// </summary>
            public void Subscribe(Action<TKey, TValue> action)
            {
                Validate.IsNotNull(action, nameof(action));

                m_Actions.Add(action);

                foreach (var (key, value) in m_GetEnumerable())
                {
                    TryExecuteAction(action, key, value);
                }
            }

            public void Unsubscribe(Action<TKey, TValue> action)
            {
                m_Actions.Remove(action);
            }

            public void Invoke(TKey key, TValue value)
            {
                // A snapshot, so a handler can subscribe or unsubscribe while the event runs.
                foreach (var action in m_Actions.ToArray())
                {
                    TryExecuteAction(action, key, value);
                }
            }

            static void TryExecuteAction(Action<TKey, TValue> action, TKey key, TValue value)
            {
                try
                {
                    action(key, value);
                }
                catch (Exception e)
                {
                    k_Logger.LogError(e);
                }
            }
        }
    }
}
