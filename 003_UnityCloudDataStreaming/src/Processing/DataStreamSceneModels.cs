/*
 * Value carriers that move node, geometry and hierarchy data through the streaming processing
 * stage. Each type only stores what its constructor receives and exposes it through get-only
 * properties, so none of them validate or compute anything. NodePayloadInfo and LoadResult both
 * pair a node with the render objects to build and the hierarchies to load. The first adds a
 * resource cost and the second a load code, while the transition structs describe a change of
 * state for a node or a render object.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Names a hierarchy to load, the node it hangs under, and the base URI kept alongside it,
    /// presumably for resolving the hierarchy's own references.
    /// </summary>
    struct HierarchyInfo
    {
        public HierarchyInfo(Uri uri, NodeId parent, IHierarchyNode hierarchy, Uri baseUri)
        {
            Uri = uri;
            Parent = parent;
            Hierarchy = hierarchy;
            BaseUri = baseUri;
        }

        public Uri Uri { get; }

        public NodeId Parent { get; }

        public IHierarchyNode Hierarchy { get; }

        public Uri BaseUri { get; }
    }

    /// <summary>
    /// Pairs a geometry URI with the resource cost of loading it and the render object it feeds.
    /// </summary>
    struct GeometryInfo
    {
        public GeometryInfo(Uri uri, ResourceRequest cost, RenderObjectData renderObject)
        {
            Uri = uri;
            Cost = cost;
            RenderObject = renderObject;
        }

        public Uri Uri { get; }

        public ResourceRequest Cost { get; }

        public RenderObjectData RenderObject { get; }
    }

    /// <summary>
    /// This is a class rather than a struct, so instances are shared by reference. The collections
    /// passed in are stored as given, not copied.
    /// </summary>
    class NodePayloadInfo
    {
        public NodePayloadInfo(NodeData node, ResourceRequest cost, IReadOnlyCollection<GeometryInfo> geometries, IReadOnlyCollection<HierarchyInfo> hierarchies)
        {
            Node = node;
            Cost = cost;
            Geometries = geometries;
            Hierarchies = hierarchies;
        }

        public NodeData Node { get; }

        public ResourceRequest Cost { get; }

        /// <summary>
        /// Render objects that needs to be constructed.
        /// </summary>
        public IReadOnlyCollection<GeometryInfo> Geometries { get; }

        /// <summary>
        /// Hierachy that must be loaded
        /// </summary>
        public IReadOnlyCollection<HierarchyInfo> Hierarchies { get; }
    }

    /// <summary>
    /// HasFailures is supplied by the caller and is not derived from the codes in Results, so the
    /// two must be kept consistent where the aggregate is built.
    /// </summary>
    struct LoadAggregate
    {
        public LoadAggregate(bool hasFailures, LoadResult[] results)
        {
            HasFailures = hasFailures;
            Results = results;
        }

        public bool HasFailures { get; }

        public LoadResult[] Results { get; }
    }

    /// <summary>
    /// Same shape as NodePayloadInfo, but it carries the outcome code of the load in place of a
    /// cost.
    /// </summary>
    readonly struct LoadResult
    {
        public LoadResult(LoadCodes error, NodeData node, IReadOnlyCollection<GeometryInfo> geometries, IReadOnlyCollection<HierarchyInfo> hierarchies)
        {
            Error = error;
            Node = node;
            Geometries = geometries;
            Hierarchies = hierarchies;
        }

        public LoadCodes Error { get; }

        /// <summary>
        /// Content in the processing loop is node-centric, this references the node for this data.
        /// </summary>
        public NodeData Node { get; }

        /// <summary>
        /// Render objects that needs to be constructed.
        /// </summary>
        public IReadOnlyCollection<GeometryInfo> Geometries { get; }

        /// <summary>
        /// Fetch other nodes, evicting node will cause the hierarchy to be cleaned up.
        /// These can be instanced hierarchies or the par file for the tile.
        /// </summary>
        public IReadOnlyCollection<HierarchyInfo> Hierarchies { get; }
    }

    /// <summary>
    /// IsExpanding tells whether the node is being opened or collapsed.
    /// </summary>
    readonly struct NodeTransition
    {
        public NodeTransition(bool isExpanding, NodeData node)
        {
            IsExpanding = isExpanding;
            Node = node;
        }

        public bool IsExpanding { get; }

        public NodeData Node { get; }
    }

    /// <summary>
    /// Marks whether a render object should become active or inactive.
    /// </summary>
    readonly struct RenderObjectTransition
    {
        public RenderObjectTransition(RenderObjectData renderObject, bool isActive)
        {
            RenderObject = renderObject;
            IsActive = isActive;
        }

        /// <summary>
        /// Enables tuple-style use such as var (renderObject, isActive) = transition.
        /// </summary>
        public void Deconstruct(out RenderObjectData renderObject, out bool isActive)
        {
            renderObject = RenderObject;
            isActive = IsActive;
        }

        public RenderObjectData RenderObject { get; }

        public bool IsActive { get; }
    }

    /// <summary>
    /// Outcome of loading one URI. Only RenderObject or Hierarchy may be meaningful, depending on
    /// what the URI held.
    /// </summary>
    struct UriLoadResult
    {
        public UriLoadResult(LoadCodes error, RenderObjectData renderObject, IHierarchyNode hierarchy, DataUri uri)
        {
            Error = error;
            RenderObject = renderObject;
            Hierarchy = hierarchy;
            Uri = uri;
        }

        public LoadCodes Error { get; }

        public RenderObjectData RenderObject { get; }

        public IHierarchyNode Hierarchy { get; }

        public DataUri Uri { get; }
    }
}
