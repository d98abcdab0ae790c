using System;
using System.Collections.Generic;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// A binary min-heap: Dequeue returns the item with the lowest priority value first. Items of
    /// equal priority come out in the order they were enqueued, so the result does not depend on
    /// how the heap happens to be laid out.
    /// </summary>
    class PriorityQueue<T>
    {
        readonly List<Entry> m_Heap = new List<Entry>();
        long m_Sequence;

        public int Count => m_Heap.Count;

        /// <summary>
        /// A NaN priority, as zero divided by zero gives, is queued last, like positive infinity.
        /// </summary>
        public void Enqueue(double priority, T item)
        {
            if (double.IsNaN(priority))
            {
                priority = double.PositiveInfinity;
            }

            m_Heap.Add(new Entry(priority, m_Sequence++, item));
            SiftUp(m_Heap.Count - 1);
        }

        /// <summary>
        /// Throws InvalidOperationException when the queue is empty; check Count first.
        /// </summary>
        public T Dequeue()
        {
            if (m_Heap.Count == 0)
            {
                throw new InvalidOperationException("The queue is empty.");
            }

            var first = m_Heap[0];
            var lastIndex = m_Heap.Count - 1;
            m_Heap[0] = m_Heap[lastIndex];
            m_Heap.RemoveAt(lastIndex);
            if (m_Heap.Count > 0)
            {
                SiftDown(0);
            }

            return first.Item;
        }

        /// <summary>
        /// Also restarts the insertion order used to break ties.
        /// </summary>
        public void Clear()
        {
            m_Heap.Clear();
            m_Sequence = 0;
        }

        void SiftUp(int index)
        {
            while (index > 0)
            {
                var parent = (index - 1) / 2;
                if (!IsBefore(m_Heap[index], m_Heap[parent]))
                {
                    break;
                }

                Swap(index, parent);
                index = parent;
            }
        }

        void SiftDown(int index)
        {
            var count = m_Heap.Count;
            while (true)
            {
                var left = 2 * index + 1;
                if (left >= count)
                {
                    break;
                }

                var right = left + 1;
                var smallest = right < count && IsBefore(m_Heap[right], m_Heap[left]) ? right : left;
                if (!IsBefore(m_Heap[smallest], m_Heap[index]))
                {
                    break;
                }

                Swap(index, smallest);
                index = smallest;
            }
        }

        void Swap(int a, int b)
        {
            var temp = m_Heap[a];
            m_Heap[a] = m_Heap[b];
            m_Heap[b] = temp;
        }

        static bool IsBefore(Entry a, Entry b)
        {
            return a.Priority < b.Priority || (a.Priority == b.Priority && a.Sequence < b.Sequence);
        }

        readonly struct Entry
        {
            public readonly double Priority;
            public readonly long Sequence;
            public readonly T Item;

            public Entry(double priority, long sequence, T item)
            {
                Priority = priority;
                Sequence = sequence;
                Item = item;
            }
        }
    }
}
