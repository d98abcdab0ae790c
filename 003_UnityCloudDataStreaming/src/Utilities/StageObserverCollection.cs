/*
 * Keeps an ordered list of stage observers that can be added, removed, cleared, counted and
 * enumerated. Add rejects null observers, and duplicates are kept.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Utilities
{
    class StageObserverCollection : IStageObserverCollection, IReadOnlyCollection<IStageObserver>
    {
        readonly List<IStageObserver> m_Observers = new();

        public void Add(IStageObserver observer)
        {
            Validate.IsNotNull(observer, nameof(observer));
            m_Observers.Add(observer);
        }

        public void Clear()
        {
            m_Observers.Clear();
        }

        public int Count => m_Observers.Count;

        /// <summary>
        /// A foreach over the concrete type binds to this struct enumerator, which avoids the
        /// boxing that the interface implementations below incur.
        /// </summary>
        public List<IStageObserver>.Enumerator GetEnumerator()
        {
            return m_Observers.GetEnumerator();
        }

        System.Collections.Generic.IEnumerator<IStageObserver> System.Collections.Generic.IEnumerable<IStageObserver>.GetEnumerator()
        {
            return m_Observers.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Removes only the first matching entry and ignores an observer that is not in the list.
        /// </summary>
        public void Remove(IStageObserver observer)
        {
            m_Observers.Remove(observer);
        }
    }
}
