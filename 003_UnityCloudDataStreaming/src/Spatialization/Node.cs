/*
 * A tree node that refers to its parent and to a block of children by int index rather than by
 * reference, alongside its level and payload data.
 */
namespace Unity.Cloud.DataStreaming.Spatialization
{
    struct Node
    {
        public NodeData Data;
        public int Parent { get; set; }
        public int ChildrenBlockId { get; set; }
        public int Level { get; set; }

        Node(int parent, int childrenBlockId, int level)
        {
            Parent = parent;
            ChildrenBlockId = childrenBlockId;
            Level = level;
            Data = default;
        }

        /// <summary>
        /// Sets all three ints to -1 and leaves Data at its default.
        /// </summary>
        public static Node Default => new Node(-1, -1, -1);
    }
}
