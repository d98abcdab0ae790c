// Stand-in for part of the Unity engine: Unity.Collections (NativeArray, NativeSlice, Allocator) and NativeArrayUnsafeUtility, over managed memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    /// <summary>
    /// Managed byte storage shared by the arrays that view it. Pinned the first time a pointer is
    /// asked for, and unpinned when its owner is disposed (or collected).
    /// </summary>
    sealed class NativeBuffer
    {
        GCHandle m_Handle;

        public NativeBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        ~NativeBuffer()
        {
            Unpin();
        }

        public byte[] Bytes { get; }

        public IntPtr Pin()
        {
            if (!m_Handle.IsAllocated)
            {
                m_Handle = GCHandle.Alloc(Bytes, GCHandleType.Pinned);
            }

            return m_Handle.AddrOfPinnedObject();
        }

        public void Unpin()
        {
            if (m_Handle.IsAllocated)
            {
                m_Handle.Free();
            }
        }
    }

    static class ElementSize<T> where T : struct
    {
        public static readonly int Value = MemoryMarshal.AsBytes(new T[1].AsSpan()).Length;
    }

    /// <summary>
    /// A fixed-length array of plain structs over managed bytes. Copies of the struct share the
    /// same memory; views made by the engine (mesh and read-back data) share it with their owner.
    /// </summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        NativeBuffer m_Buffer;
        int m_ByteOffset;
        int m_Length;

        /// <summary>
        /// The allocator argument is ignored, so every array is a zeroed managed byte array.
        /// Invalid and None are accepted too, whereas Unity throws an ArgumentException for an
        /// allocator at or below None.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            m_Buffer = new NativeBuffer(new byte[length * ElementSize<T>.Value]);
            m_ByteOffset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            CopyFrom(array);
        }

        internal NativeArray(NativeBuffer buffer, int byteOffset, int length)
        {
            m_Buffer = buffer;
            m_ByteOffset = byteOffset;
            m_Length = length;
        }

        /// <summary>A view of <paramref name="byteLength"/> bytes of <paramref name="bytes"/> as elements of T.</summary>
        internal static NativeArray<T> View(byte[] bytes, int byteOffset, int byteLength) =>
            new NativeArray<T>(new NativeBuffer(bytes), byteOffset, byteLength / ElementSize<T>.Value);

        internal NativeBuffer Buffer => m_Buffer;
        internal int ByteOffset => m_ByteOffset;

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Length;

        internal Span<T> AsSpan() => m_Buffer == null
            ? Span<T>.Empty
            : MemoryMarshal.Cast<byte, T>(new Span<byte>(m_Buffer.Bytes, m_ByteOffset, m_Length * ElementSize<T>.Value));

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return AsSpan()[index];
            }
            set
            {
                CheckIndex(index);
                AsSpan()[index] = value;
            }
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }

            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != m_Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }

            AsSpan().CopyTo(array);
        }

        public T[] ToArray() => AsSpan().ToArray();

        /// <summary>The same memory seen as elements of another struct type.</summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct =>
            new NativeArray<U>(m_Buffer, m_ByteOffset, m_Length * expectedTypeSize / ElementSize<U>.Value);

        /// <summary>
        /// Only this copy of the struct drops the buffer. Other copies keep their reference and go
        /// on reading and writing the same bytes, and a second Dispose does nothing. With its
        /// collection safety checks on, Unity throws on use after disposal and on disposing twice.
        /// </summary>
        public void Dispose()
        {
            m_Buffer?.Unpin();
            m_Buffer = null;
            m_Length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < m_Length; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A window on part of a NativeArray (same memory).</summary>
    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        NativeArray<T> m_Array;
        int m_Start;
        int m_Length;

        public NativeSlice(NativeArray<T> array) : this(array, 0, array.Length) { }

        public NativeSlice(NativeArray<T> array, int start) : this(array, start, array.Length - start) { }

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Slice is out of range of the array.");
            }

            m_Array = array;
            m_Start = start;
            m_Length = length;
        }

        public NativeSlice(NativeSlice<T> slice, int start, int length) : this(slice.m_Array, slice.m_Start + start, length)
        {
            if (start < 0 || length < 0 || start + length > slice.m_Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Slice is out of range of the slice.");
            }
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }

                return m_Array[m_Start + index];
            }
            set
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }

                m_Array[m_Start + index] = value;
            }
        }

        public NativeSlice<T> Slice(int start, int length) => new NativeSlice<T>(this, start, length);

        public void CopyTo(T[] array)
        {
            if (array.Length != m_Length)
            {
                throw new ArgumentException("array.Length does not match the length of this instance");
            }

            m_Array.AsSpan().Slice(m_Start, m_Length).CopyTo(array);
        }

        public T[] ToArray() => m_Array.AsSpan().Slice(m_Start, m_Length).ToArray();

        public static implicit operator NativeSlice<T>(NativeArray<T> array) => new NativeSlice<T>(array);

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < m_Length; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        /// <summary>Pointer to the first element; the memory stays pinned until the array's owner disposes it.</summary>
        public static unsafe void* GetUnsafePtr<T>(NativeArray<T> nativeArray) where T : struct =>
            nativeArray.IsCreated ? (byte*)nativeArray.Buffer.Pin() + nativeArray.ByteOffset : null;
    }
}
