/*
 * Describes a hierarchy node while it is expanded. It gives the node's bounds and geometric error
 * (both settable), its transform, and the refinement mode it inherits. It also gives its owning
 * model stream and node IDs, its content URIs and the root of its tree. GetBaseUri gives the base
 * used with those URIs.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;

namespace Unity.Cloud.DataStreaming.Decoding
{
    interface IExpandingNodeContent
    {
        public bool AlwaysExpand { get; }
        public DoubleBounds Bounds { get; set; }
        public float DetailMultiplier { get; }
        public float GeometricError { get; set; }
        public IHierarchyNode HierarchyNode { get; }
        public RefinementMode InheritedRefineMode { get; }
        public ModelStreamId ModelStreamId { get; }
        public NodeId NodeId { get; }
        public IExpandingNodeContent Root { get; }
        public double4x4 Transform { get; }
        public IUriCollection Uris { get; protected set; }

        public Uri GetBaseUri();
    }
}
