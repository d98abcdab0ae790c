/*
 * A value-type node index compared only by Id, with -1 reserved as the null node.
 */
using System;

namespace Unity.Cloud.DataStreaming.Decoding
{
    readonly struct NodeId : IEquatable<NodeId>
    {
        /// <summary>
        /// default(NodeId) has Id 0 rather than NullID, so an uninitialized NodeId is not IsNull.
        /// </summary>
        public const int NullID = -1;
        public readonly int Id;

        public NodeId(int id)
        {
            Id = id;
        }

        public override string ToString()
        {
            return $"NodeId({Id})";
        }

        public static NodeId Null => new(NullID);

        public bool IsNull => Id == NullID;

        public static bool operator==(NodeId lhs, NodeId rhs) => lhs.Id == rhs.Id;

        public static bool operator!=(NodeId lhs, NodeId rhs) => lhs.Id != rhs.Id;

        public override bool Equals(object obj)
        {
            return obj is NodeId id && Equals(id);
        }

        public bool Equals(NodeId other)
        {
            return Id == other.Id;
        }

        public override int GetHashCode()
        {
            // The hash is the raw Id, so equal ids hash alike.
            return Id;
        }
    }
}
