/*
 * Gives the streaming code profiler-shaped counters and markers whose members do nothing. Every
 * counter property returns one of three shared static instances, one per element type. Those
 * instances keep no value, so writes are dropped and reads return default. Markers accept names,
 * categories and parent counters but ignore them. Their Auto methods return null or a default
 * payload marker, which callers can still use in a using statement.
 */
using System;
using Unity.Profiling;

namespace Unity.Cloud.DataStreaming.Utilities
{
    abstract class ProfilerCounter
    {
        /// <summary>
        /// This one instance backs every long-typed property below, so SystemStartTime,
        /// SystemTotalTime and Vertices are the same object.
        /// </summary>
        static readonly ProfilerCounter<long> CounterLong = new();
        static readonly ProfilerCounter<ulong> CounterUlong = new();
        /// <summary>
        /// This one instance backs every uint-typed property, from Downloads through
        /// MaterialDisposeQueue.
        /// </summary>
        static readonly ProfilerCounter<uint> CounterUint = new();

        public static ProfilerCounter<long> SystemStartTime => CounterLong;
        public static ProfilerCounter<long> SystemTotalTime => CounterLong;

        public static ProfilerCounter<uint> Downloads => CounterUint;
        public static ProfilerCounter<uint> Instances => CounterUint;
        public static ProfilerCounter<uint> Materials => CounterUint;
        public static ProfilerCounter<uint> Meshes => CounterUint;
        public static ProfilerCounter<uint> Textures => CounterUint;
        public static ProfilerCounter<uint> Visibility => CounterUint;

        public static ProfilerCounter<ulong> PayloadSizeCounter => CounterUlong;

        public static ProfilerCounter<long> Vertices => CounterLong;
        public static ProfilerCounter<uint> Texels => CounterUint;

        public static ProfilerCounter<uint> InstanceQueue => CounterUint;
        public static ProfilerCounter<uint> MaterialQueue => CounterUint;
        public static ProfilerCounter<uint> MeshQueue => CounterUint;
        public static ProfilerCounter<uint> TextureQueue => CounterUint;
        public static ProfilerCounter<uint> VisibilityQueue => CounterUint;
        public static ProfilerCounter<uint> TextureAllocationQueue => CounterUint;
        public static ProfilerCounter<uint> TextureDisposeQueue => CounterUint;
        public static ProfilerCounter<uint> MeshAllocationQueue => CounterUint;
        public static ProfilerCounter<uint> MeshDisposeQueue => CounterUint;
        public static ProfilerCounter<uint> InstanceAllocationQueue => CounterUint;
        public static ProfilerCounter<uint> InstanceDisposeQueue => CounterUint;
        public static ProfilerCounter<uint> MaterialAllocationQueue => CounterUint;
        public static ProfilerCounter<uint> MaterialDisposeQueue => CounterUint;

        /// <summary>
        /// Has an empty body, as does Tick, since the counters hold nothing to reset or sample.
        /// </summary>
        public static void ResetAll()
        {
        }

        public static void Tick()
        {
        }
    }

    class ProfilerCounter<T> : ProfilerCounter where T : unmanaged
    {
        /// <summary>
        /// Reads always return default(T), for example 0 for uint, whatever was last assigned.
        /// </summary>
        public T Value
        {
            get => default;
            set { }
        }
    }

    class ProfilerMarker
    {
        public ProfilerMarker()
        {
        }

        public ProfilerMarker(string name)
        {
        }

        public ProfilerMarker(string name, ProfilerCategory category)
        {
        }

        public ProfilerMarker(string name, ProfilerCounter<uint> parentCounter, bool parentAdditive = true)
        {
        }

        public ProfilerMarker(string name, ProfilerCategory category, ProfilerCounter<uint> parentCounter, bool parentAdditive = true)
        {
        }

        /// <summary>
        /// Returns null, and a using statement skips Dispose on a null resource, so writing using
        /// (marker.Auto()) still compiles and runs.
        /// </summary>
        public IDisposable Auto()
        {
            return null;
        }

        public static IDisposable Auto(string name)
        {
            return null;
        }

        public static IDisposable AutoCount(string name)
        {
            return null;
        }

        public IDisposable AutoCount()
        {
            return null;
        }
    }

    sealed class ProfilerPayloadMarker : ProfilerMarker
    {
        public interface IPayloadMarker : IDisposable
        {
            ulong Size { get; set; }
        }

        /// <summary>
        /// Size always reads 0 and Dispose does nothing, so payload sizes assigned through it are
        /// not recorded anywhere.
        /// </summary>
        struct PayloadMarker : IPayloadMarker
        {
            public ulong Size
            {
                get => 0;
                set { }
            }

            public void Dispose()
            {
            }
        }

        public ProfilerPayloadMarker(string name, ProfilerCounter<uint> parentCounter,
            ProfilerCounter<ulong> parentSizeCounter)
        {
        }

        /// <summary>
        /// Returns the default struct boxed as IPayloadMarker and ignores the uri.
        /// </summary>
        public IPayloadMarker Auto(Uri uri)
        {
            return default(PayloadMarker);
        }

        public IPayloadMarker AutoCount(Uri uri)
        {
            return default(PayloadMarker);
        }
    }
}
