using System.Collections.Generic;

using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    /// <summary>
    /// Per-node record for the spatial hierarchy. Children inherit transform, refinement, detail
    /// multiplier and model stream from their parent's record.
    /// </summary>
    internal class NodeData
    {
        /// <summary>
        /// The bounds reach double.MaxValue and the error is float.MaxValue. DetailMultiplier is 1,
        /// so scaling a child's error by it leaves the error unchanged.
        /// </summary>
        public static readonly NodeData Placeholder = new NodeData
        {
            AbsoluteBounds = new DoubleBounds(double3.zero, new double3(double.MaxValue, double.MaxValue, double.MaxValue)),
            AlwaysExpand = true,
            DetailMultiplier = 1.0f,
            GeometricError = float.MaxValue,
            ModelStreamId = ModelStreamId.None,
            ParentId = NodeId.Null,
            RootId = NodeId.Null,
            RefinementMode = RefinementMode.Add,
            Transform = double4x4.identity
        };

        /// <summary>
        /// Known only after the node is added to the node states; CreateNode sets it from AddNode's
        /// result.
        /// </summary>
        public NodeId Id;
        public DoubleBounds AbsoluteBounds;

        public bool AlwaysExpand;
        public float DetailMultiplier;
        public float GeometricError;
        public ModelStreamId ModelStreamId;
        public NodeId ParentId;
        public IReadOnlyCollection<RenderObjectId> RenderObjectIds;

        // RootNodeId is the node id of the root node the node is tied to.
        //     + n
        //    / \
        //   a   b        (n, a and b have same RootNodeId)
        //  / \___
        // c       d    ← (c has a different RootNodeId than a and b)
        //  \
        //   e __ f      (c, e and f have same RootNodeId)

        public NodeId RootId;
        public RefinementMode RefinementMode;
        public double4x4 Transform;
        public IUriCollection Uris;
    }
}
