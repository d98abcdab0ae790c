/*
 * Defines the value types used to identify model streams and to pass observer bounds.
 */
using System;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    public readonly struct ModelStreamId : IEquatable<ModelStreamId>
    {
        /// <summary>
        /// Next id to hand out; it starts at 1, so the first Create returns 1 and the second
        /// returns 2.
        /// </summary>
        private static long s_CurrentId = 1;
        private static readonly object k_Lock = new object();

        internal static readonly ModelStreamId None = new(long.MinValue);

        private readonly long m_Uuid;

        internal static ModelStreamId Create()
        {
            // The lock makes the read and the increment one step, so two concurrent callers cannot
            // read the same value.
            lock (k_Lock)
            {
                var uuid = s_CurrentId;
                s_CurrentId += 1;

                return new ModelStreamId(uuid);
            }
        }

        internal ModelStreamId(long uuid)
        {
            m_Uuid = uuid;
        }

        internal long ToLong() => m_Uuid;

        public override string ToString()
        {
            return $"{nameof(ModelStreamId)}: {m_Uuid}";
        }

        /// <summary>
        /// Equality, the operators and hashing all use only the numeric id, so two ids built from
        /// the same long are equal.
        /// </summary>
        public bool Equals(ModelStreamId other)
        {
            return m_Uuid == other.m_Uuid;
        }

        public override bool Equals(object obj)
        {
            return obj is ModelStreamId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_Uuid.GetHashCode();
        }

        public static bool operator ==(ModelStreamId first, ModelStreamId second)
        {
            return first.m_Uuid == second.m_Uuid;
        }

        public static bool operator !=(ModelStreamId first, ModelStreamId second)
        {
            return first.m_Uuid != second.m_Uuid;
        }
    }

    public struct ObserverInputData
    {
        public DoubleBounds Bounds { get; }

        /// <summary>
        /// Unity Bounds are converted to DoubleBounds, so both constructors store double-precision
        /// bounds.
        /// </summary>
        public ObserverInputData(Bounds bounds) : this((DoubleBounds)bounds) { }
        
        public ObserverInputData(DoubleBounds bounds)
        {
            Bounds = bounds;
        }
    }
}
