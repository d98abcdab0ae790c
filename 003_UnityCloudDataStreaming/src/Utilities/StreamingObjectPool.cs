using System;
using System.Collections.Generic;

namespace Unity.Cloud.DataStreaming.Utilities
{
    /// <summary>
    /// Pool of reusable objects. An object is allocated when the pool is empty, handed out by
    /// <see cref="GetObject"/> and kept for reuse by <see cref="ReleaseObject"/>. Disposing the
    /// pool disposes every idle object it holds; objects still handed out belong to their users.
    /// </summary>
    /// <typeparam name="T">The pooled type.</typeparam>
    internal sealed class StreamingObjectPool<T> : IDisposable
    {
        private readonly Stack<T> m_Available = new Stack<T>();
        private readonly Func<T> m_Allocate;
        private readonly Action<T> m_Dispose;
        private readonly Action<T> m_OnGet;
        private readonly Action<T> m_OnRelease;
        private bool m_Disposed;

        /// <summary>
        /// Creates an empty pool.
        /// </summary>
        /// <param name="allocate">Makes a new object when no idle one is left.</param>
        /// <param name="dispose">Frees an idle object when the pool is disposed.</param>
        /// <param name="onGet">Called on an object each time it is handed out.</param>
        /// <param name="onRelease">Called on an object each time it returns to the pool.</param>
        public StreamingObjectPool(Func<T> allocate, Action<T> dispose, Action<T> onGet = null, Action<T> onRelease = null)
        {
            m_Allocate = allocate ?? throw new ArgumentNullException(nameof(allocate));
            m_Dispose = dispose;
            m_OnGet = onGet;
            m_OnRelease = onRelease;
        }

        /// <summary>
        /// The number of idle objects held by the pool.
        /// </summary>
        public int CountAvailable => m_Available.Count;

        /// <summary>
        /// Hands out an idle object, or a new one when none is left.
        /// </summary>
        public T GetObject()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(StreamingObjectPool<T>));

            var obj = m_Available.Count > 0 ? m_Available.Pop() : m_Allocate();
            m_OnGet?.Invoke(obj);
            return obj;
        }

        /// <summary>
        /// Returns an object to the pool. After the pool is disposed, the object is disposed at once.
        /// </summary>
        public void ReleaseObject(T obj)
        {
            if (obj == null)
                return;

            m_OnRelease?.Invoke(obj);

            if (m_Disposed)
            {
                m_Dispose?.Invoke(obj);
                return;
            }

            m_Available.Push(obj);
        }

        /// <summary>
        /// Disposes every idle object.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed)
                return;

            m_Disposed = true;
            while (m_Available.Count > 0)
                m_Dispose?.Invoke(m_Available.Pop());
        }
    }
}
