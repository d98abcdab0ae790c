/*
 * Hands out pickable IDs, reusing released ones in first-in, first-out order before creating new
 * sequential numbers from zero.
 */
using System;
using System.Collections.Generic;

namespace Unity.Cloud.DataStreaming.Picking
{
    class PickableIdGenerator
    {
        public const int MaxPickableId = ushort.MaxValue;
        readonly Queue<PickableId> m_AvailableIds = new Queue<PickableId>();
        int m_TotalCount;

        public PickableId GetId()
        {
            if (m_AvailableIds.TryDequeue(out var result))
            {
                return result;
            }

            // New IDs run from 0 to 65534, so 65535 is never issued by this generator.
            if (m_TotalCount == MaxPickableId)
            {
                throw new ArgumentOutOfRangeException($"Cannot exceed maximum {typeof(PickableId)} value of {MaxPickableId}.");
            }

            return new PickableId(m_TotalCount++);
        }

        /// <summary>
        /// An ID released twice is queued twice.
        /// </summary>
        public void ReleaseId(PickableId id) { m_AvailableIds.Enqueue(id); }
    }
}
