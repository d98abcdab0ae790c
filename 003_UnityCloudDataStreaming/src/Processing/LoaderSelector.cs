/*
 * Fetches the resources listed for a streamed node, picks a loader for each one, and turns the
 * results into a single root render object that can later be unloaded. LoadAsync works through a
 * queue of URIs. It sends each URI through RequestAsync, which reuses a pre-fetched response for
 * the first URI, and then through GetLoader. Geometry loaders produce render objects that become
 * the root's children. Hierarchy loaders instead rewrite the node's transform, bounds, error,
 * refinement and URIs, queue any new URIs and register child tilesets with the expansion provider.
 * CreateRoot records the result in the dictionaries that UnloadAsync and Dispose later consume.
 * Loaders must be added with RegisterLoader before loading, or GetLoader finds no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common.Runtime;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.HierarchyLoader;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Keeps per-node bookkeeping keyed by NodeId so that each node gets at most one root render
    /// object, and so that a node expanded by a hierarchy loader can be restored when it is
    /// unloaded.
    /// </summary>
    internal sealed class LoaderSelector : ILoaderSelector, IDisposable
    {
        readonly INodeContentManager m_ContentManager;
        readonly IExpansionProvider m_ExpansionProvider;
        readonly IEditCurrentState m_CurrentState;
        /// <summary>
        /// Only used when LoadAsync or RequestAsync is not handed an existing response.
        /// </summary>
        readonly IResourceProvider m_Provider;
        /// <summary>
        /// Stamped on every root render object created by CreateRoot.
        /// </summary>
        readonly ModelStreamId m_ModelId;

        /// <summary>
        /// Held while m_RenderObjectIds and m_Roots are written, and while UnloadAsync removes a
        /// node's entries from them and from m_UnloadActions.
        /// </summary>
        readonly object m_Lock = new();

        // Key: DataType, Value: loader to download and load geometry for given data type.
        readonly Dictionary<object, ILoader> m_Loaders = new();

        // Key: Render object data, Value: function that can unload render object along with its children.
        readonly Dictionary<RenderObjectData, Func<CancellationToken, Task>> m_UnloadActions = new();

        // Key: Node id, Value: Render object data.
        readonly Dictionary<NodeId, RenderObjectData> m_Data = new();

        // Key: Node id, Value: Render object unique id.
        readonly Dictionary<NodeId, RenderObjectId> m_RenderObjectIds = new();

        // Key: Node id, Value: Node data.
        readonly Dictionary<NodeId, NodeData> m_Roots = new();

        // Helper list for re-using same instance.
        readonly List<NodeId> m_Children = new();

        // Helper queue for re-using same instance. Used to calculate bounds for a maximum of 1 root with multiple loaded geometries.
        readonly Queue<(RenderObjectData data, double4x4 transform)> m_BoundsQueue = new();

        public LoaderSelector(ModelStreamId modelId, INodeContentManager contentManager, IExpansionProvider expansionProvider,
            IEditCurrentState currentState, IResourceProvider provider)
        {
            m_ContentManager = contentManager;
            m_ExpansionProvider = expansionProvider;
            m_CurrentState = currentState;
            m_Provider = provider;
            m_ModelId = modelId;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Releases only the materials and textures of each root tree through the static
            // Unload; the async unload actions in m_UnloadActions are not run here.
            foreach (var data in m_Data.Values)
            {
                Unload(data);
            }

            m_Data.Clear();
            m_BoundsQueue.Clear();
        }

        bool TryGetLoader(object type, out ILoader loader)
        {
            return m_Loaders.TryGetValue(type, out loader);
        }

        /// <summary>
        /// Lookup order is the DataUri's explicit Type, then the response's content-type string,
        /// then the DataType derived from the URI's local path. The first registered key that
        /// matches wins.
        /// </summary>
        ILoader GetLoader(DataUri uri, IResourceResponse response)
        {
            ILoader loader;

            // try by file extension
            if (uri.Type != null)
            {
                if (TryGetLoader(uri.Type, out loader))
                {
                    return loader;
                }
            }

            // then by content-type
            var contentType = response.GetContentType();
            if (!string.IsNullOrEmpty(contentType) && TryGetLoader(contentType, out var loaderByContentType))
            {
                return loaderByContentType;
            }

            var dataType = DataType.GetByFileExtension(uri.Uri.LocalPath);
            if (dataType == null || !m_Loaders.TryGetValue(dataType, out loader))
            {
                ThrowHelper.ThrowNotSupportedException($"Unsupported data type for {uri.Uri}.");
                return null;
            }

            return loader;
        }

        RenderObjectId CreateRoot(NodeId nodeId, NodeData data, List<(RenderObjectData renderObject, Func<CancellationToken, Task> unloadAction)> children)
        {
            // The name combines the node id with the first URI, or the text "Null" when there is
            // none.
            var newRoot = new RenderObjectData(m_ModelId, data.Transform)
            {
                Name = $"(node {nodeId.Id}) {data.Uris?.FirstOrDefault()?.Uri?.AbsoluteUri ?? "Null"}",
            };

            newRoot.SetMetadata(m_ContentManager.InitializeMetadata(nodeId));

            // This is a lazy query over the children list, so it is evaluated only when the unload
            // action runs; null actions are dropped.
            var functions = children.Select(each => each.unloadAction).Where(each => each != null);
            m_UnloadActions[newRoot] = token => UnloadAsync(functions, token);

            foreach (var (child, _) in children)
            {
                newRoot.AddChild(child);
            }

            // Dictionary.Add throws on a duplicate key, so CreateRoot may run only once per node
            // until UnloadAsync removes it.
            m_Data.Add(nodeId, newRoot);
            var renderObjectId = m_ContentManager.AllocateInstance(newRoot);
            lock (m_Lock)
            {
                m_RenderObjectIds.Add(nodeId, renderObjectId);
            }

            return renderObjectId;
        }

        /// <inheritdoc />
        public async Task<RenderObjectId> LoadAsync(NodeId nodeId, TempNode node, bool forceRootCreation, HierarchyContentLoaderQueues queues, IResourceResponse response)
        {
            // If the render object already exists, no need to proceed further.
            if (m_RenderObjectIds.TryGetValue(nodeId, out var renderObjectId))
            {
                // A repeat request for an already loaded node returns the existing id without
                // fetching anything.
                return renderObjectId;
            }

            var data = node.Data;
            var uris = node.Data.Uris;
            if (uris == null)
            {
                // A node without URIs produces no render object, even when forceRootCreation is
                // set.
                return RenderObjectId.Null;
            }

            // Bounds are computed from loaded meshes only if the node had no bounds before any
            // resource was processed.
            var updateBounds = data.AbsoluteBounds.IsEmpty;
            var children = new List<(RenderObjectData renderObject, Func<CancellationToken, Task> unloadAction)>();
            // This queue can grow while it is drained, because hierarchy resources append the URIs
            // they reference.
            var queue = new Queue<DataUri>(uris);
            // Snapshot of the node's fields before any hierarchy loader rewrites them. UnloadAsync
            // hands it to UnloadChildren to restore the node.
            var rootData = new NodeData
            {
                AbsoluteBounds = data.AbsoluteBounds,
                AlwaysExpand = data.AlwaysExpand,
                DetailMultiplier = data.DetailMultiplier,
                GeometricError = data.GeometricError,
                Id = nodeId,
                ModelStreamId = data.ModelStreamId,
                ParentId = data.ParentId,
                RefinementMode = data.RefinementMode,
                RenderObjectIds = data.RenderObjectIds,
                RootId = data.RootId,
                Transform = data.Transform,
                Uris = data.Uris,
            };

            while (queue.Count > 0)
            {
                var dataUri = queue.Dequeue();
                var (resource, loader) = await RequestAsync(dataUri, response);
                // The pre-fetched response answers the first URI only; the others are requested.
                response = null;
                switch (loader)
                {
                    case IGeometryLoader geometryLoader:
                    {
                        // A null result means nothing is added, so this URI contributes no child,
                        // unload action or bounds.
                        RenderObjectData geometry = await geometryLoader.LoadAsync(resource, node.BaseUri);
                        if (geometry == null)
                        {
                            continue;
                        }

                        children.Add((geometry, token => geometryLoader.UnloadAsync(geometry, token)));

                        // The usage is recomputed over all children loaded so far, so it is
                        // cumulative. For example, geometries of 100 and then 50 triangles give
                        // the second URI a triangle count of 150.
                        dataUri.RequiredResources = CalculateResourceUsage(children.Select(each => each.Item1));

                        if (!updateBounds)
                        {
                            continue;
                        }

                        // Identity is used because CalculateChildrenBounds applies each render
                        // object's own Transform as it descends.
                        m_BoundsQueue.Enqueue((geometry, double4x4.identity));
                        break;
                    }
                    case IHierarchyLoader hierarchyLoader:
                    {
                        var hierarchyNode = await hierarchyLoader.LoadAsync(resource, node.BaseUri);

                        // The node transform is converted to Unity space and combined with the
                        // hierarchy node's own transform. Missing bounds are measured in that
                        // space, and the result is converted back to source space before it is
                        // stored.
                        double4x4 newTransform = data.Transform;
                        newTransform = hierarchyNode.ToUnityFromSource(newTransform);
                        newTransform = math.mul(newTransform, hierarchyNode.GetTransform());
                        if (data.AbsoluteBounds.IsEmpty)
                        {
                            data.AbsoluteBounds = hierarchyNode.GetBoundingVolume(newTransform);
                        }

                        newTransform = hierarchyNode.ToSourceFromUnity(newTransform);
                        data.Transform = newTransform;

                        var geometricError = hierarchyNode.GetGeometricError();
                        // A nonzero geometric error already on the node is kept; only zero is
                        // replaced.
                        if (data.GeometricError == 0)
                        {
                            data.GeometricError = geometricError;
                        }

                        data.RefinementMode = hierarchyNode.GetRefinement(data.RefinementMode);

                        var newUris = hierarchyNode.GetUris(node.BaseUri).Select(uri => new DataUri(uri)).ToList();

                        // The processed URI is dropped and the new ones are appended. Union also
                        // removes duplicates.
                        var mergedUris = uris.Where(each => each != dataUri).Union(newUris);
                        data.Uris = new UriCollection(mergedUris);
                        data.AlwaysExpand = false;
                        foreach (var uri in newUris)
                        {
                            queue.Enqueue(uri);
                        }

                        // Recording rootData marks the node as hierarchy-expanded for UnloadAsync.
                        // Add throws if a second hierarchy resource is processed for the same node
                        // in one load.
                        lock (m_Lock)
                        {
                            m_Roots.Add(nodeId, rootData);
                        }

                        // The node is updated before its child tilesets are added, so the children
                        // are registered against the rewritten node data.
                        UpdateNode(nodeId, data);
                        var uriCollectionBaseUri = data.Uris.GetBaseUri();
                        foreach (var childNode in hierarchyNode.GetChildren())
                        {
                            m_ExpansionProvider.AddTileset(nodeId, childNode, uriCollectionBaseUri);
                        }

                        break;
                    }
                    default: throw new NotSupportedException("Unsupported loader type: " + loader.GetType().Name);
                }
            }

            // Root node has no bounds, calculate bounds from its children's bounds.
            if (data.AbsoluteBounds.IsEmpty)
            {
                data.AbsoluteBounds = CalculateChildrenBounds(data.AbsoluteBounds);
                data.AlwaysExpand = false;
                UpdateNode(nodeId, data);
            }

            // Entries queued while bounds were still empty are discarded unused if a later
            // hierarchy resource filled the bounds.
            m_BoundsQueue.Clear();

            // Without forceRootCreation, a node that produced no geometry, such as one made only
            // of hierarchy resources, returns RenderObjectId.Null.
            return forceRootCreation || children.Count > 0 ? CreateRoot(nodeId, data, children) : RenderObjectId.Null;
        }

        void UpdateNode(NodeId nodeId, NodeData data)
        {
            ValidateNodeDataCanBeUpdated(nodeId);
            m_ContentManager.UpdateNode(nodeId, data);
        }

        void ValidateNodeDataCanBeUpdated(NodeId nodeId)
        {
            m_ContentManager.GetChildren(nodeId, m_Children);
        }

        /// <summary>
        /// Walks the whole render object tree depth-first. Each submesh contributes its index count
        /// divided by 3 in truncating integer division, so 300 and 151 indices give 100 + 50 = 150
        /// triangles. Vertex counts are summed alongside, and the third argument is the constant
        /// 1,048,576.
        /// </summary>
        static ResourceRequest CalculateResourceUsage(IEnumerable<RenderObjectData> children)
        {
            var stack = new Stack<RenderObjectData>(children);
            var resourceUsage = 0;
            var vertexUsage = 0;
            while (stack.Count > 0)
            {
                var data = stack.Pop();
                if (data.Children != null)
                {
                    foreach (var child in data.Children)
                    {
                        stack.Push(child);
                    }
                }

                if (data.Mesh != null)
                {
                    uint trianglesCount = 0;
                    for (var i = 0; i < data.Mesh.subMeshCount; i++)
                    {
                        trianglesCount += data.Mesh.GetIndexCount(i) / 3;
                    }

                    resourceUsage += (int)trianglesCount;
                    vertexUsage += data.Mesh.vertexCount;
                }
            }

            return new ResourceRequest(resourceUsage, vertexUsage, 1L * 1024 * 1024);
        }

        /// <summary>
        /// Walks the queued trees breadth-first, multiplying the accumulated parent transform by
        /// each render object's Transform. Every non-empty mesh bound is transformed into that
        /// space and unioned into the result. Starting from empty bounds, the first mesh bound
        /// becomes the result on its own.
        /// </summary>
        DoubleBounds CalculateChildrenBounds(DoubleBounds bounds)
        {
            while (m_BoundsQueue.Count > 0)
            {
                var (data, acc) = m_BoundsQueue.Dequeue();
                var newTransformation = math.mul(acc, data.Transform);

                if (data.Children != null)
                {
                    foreach (var child in data.Children)
                    {
                        m_BoundsQueue.Enqueue((child, newTransformation));
                    }
                }

                var mesh = data.Mesh;
                if (mesh != null)
                {
                    var meshBounds = (DoubleBounds)mesh.bounds;
                    if (!meshBounds.IsEmpty)
                    {
                        meshBounds = DoubleBounds.Transform3x4(meshBounds, newTransformation);
                        bounds = bounds.IsEmpty ? meshBounds : DoubleBounds.Union(bounds, meshBounds);
                    }
                }
            }

            return bounds;
        }

        /// <inheritdoc />
        public async Task<(IResourceResponse response, ILoader loader)> RequestAsync(DataUri uri, IResourceResponse response = null)
        {
            // A missing response is requested with a token that is never cancelled.
            if (response == null)
            {
                response = await m_Provider.Request(uri.Uri, new CancellationToken());
            }

            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status stops the whole LoadAsync call, because the exception is
                // not caught there.
                throw new System.IO.FileNotFoundException(response.Error);
            }

            // This may throw NotSupportedException when no registered loader matches.
            var loader = GetLoader(uri, response);

            return (response, loader);
        }

        /// <inheritdoc />
        public async Task UnloadAsync(NodeId nodeId)
        {
            // Removing the node from m_Data first makes a repeated or unknown unload a no-op.
            if (!m_Data.Remove(nodeId, out var data))
            {
                return;
            }

            bool triggerCustomUnload;
            Func<CancellationToken, Task> func;
            bool usesCustomLoad;
            NodeData rootData;
            lock (m_Lock)
            {
                triggerCustomUnload = m_UnloadActions.Remove(data, out func);
                usesCustomLoad = m_Roots.Remove(nodeId, out rootData);
                m_RenderObjectIds.Remove(nodeId);
            }

            // A hierarchy-expanded node has its child nodes removed and its data reset to the
            // pre-load snapshot.
            if (usesCustomLoad)
            {
                UnloadChildren(nodeId, rootData);
            }

            // Materials and textures are released before the loaders' own unload actions are
            // awaited.
            Unload(data);
            if (triggerCustomUnload)
            {
                await func(CancellationToken.None);
            }
        }

        /// <summary>
        /// Runs the child unload actions one at a time in order, so an exception from one skips the
        /// rest.
        /// </summary>
        static async Task UnloadAsync(IEnumerable<Func<CancellationToken, Task>> functions, CancellationToken token)
        {
            foreach (var t in functions)
            {
                await t.Invoke(token);
            }
        }

        /// <summary>
        /// Walks the tree breadth-first and handles each render object's materials.
        /// </summary>
        static void Unload(RenderObjectData data)
        {
            var queue = new Queue<RenderObjectData>();
            queue.Enqueue(data);
            while (queue.Count > 0)
            {
                var each = queue.Dequeue();

                each.Children?.ForEach(each => queue.Enqueue(each));

                using var iter = (each.Materials ?? Enumerable.Empty<StreamingMaterialWrapper>()).GetEnumerator();
                while (iter.MoveNext())
                {
                    var material = iter.Current;
                    var textureNames = material?.Material.UnityMaterial?.GetTexturePropertyNames();
                    var textures = textureNames?.Select(name => material?.Material.UnityMaterial.GetTexture(name));
                    // ToList forces the lazy texture query while the material is still undisposed;
                    // the textures are destroyed after the wrapper is disposed.
                    var cleanUpTextures = textures?.Where(t => t != null).ToList();
                    material?.Dispose();
                    cleanUpTextures?.ForEach(Object.Destroy);
                }
            }
        }

        /// <summary>
        /// Removes every child node the content manager lists under this node, then writes the
        /// saved data back onto the node.
        /// </summary>
        void UnloadChildren(NodeId nodeId, NodeData resetData)
        {
            var children = new List<NodeId>();
            m_ContentManager.GetChildren(nodeId, children);
            foreach (var childNodeId in children)
            {
                m_ContentManager.RemoveNode(childNodeId);
            }

            UpdateNode(nodeId, resetData);
        }

        /// <inheritdoc />
        public void RegisterLoader(LoaderRegistry registry)
        {
            // Each data type, and each of its MIME types, maps to the registry's loader.
            // Dictionary.Add throws if any key is already registered, including a MIME type shared
            // by two data types.
            foreach (var dataType in registry.DataTypes)
            {
                m_Loaders.Add(dataType, registry.Loader);
                foreach (var mimeType in dataType.MimeTypes)
                {
                    m_Loaders.Add(mimeType, registry.Loader);
                }
            }
        }
    }
}
