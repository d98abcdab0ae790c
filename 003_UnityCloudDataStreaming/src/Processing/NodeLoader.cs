/*
 * Loads streamed nodes through per-stream URI loaders and wraps each decoded render object in a
 * root that carries node metadata and a resource cost. It keeps the results so the nodes can be
 * unloaded later. Loaded nodes live in one dictionary. Nodes unloaded while expanding move to a
 * second, hidden dictionary, and a later load of the same node takes them back without fetching
 * again. Lifecycle creation and destruction hooks are awaited around each geometry, and Dispose
 * frees materials and textures of everything still held in either dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Spatialization;

namespace Unity.Cloud.DataStreaming.Processing
{
    internal sealed class NodeLoader : INodeLoader
    {
        readonly IRenderObjectLifecycle m_Lifecycle;
        bool m_Disposed;

        /// <summary>
        /// Keyed by stream id. LoadNodeAsync and UnloadNodesAsync index it directly, so a node's
        /// stream must have a loader registered before its nodes are loaded or unloaded, or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        readonly Dictionary<ModelStreamId, IUriLoader> m_Loaders = new Dictionary<ModelStreamId, IUriLoader>();

        /// <summary>
        /// Geometries and hierarchies currently shown per node. LoadNodeAsync adds each entry and
        /// UnloadNodesAsync removes it.
        /// </summary>
        readonly Dictionary<NodeData, (List<GeometryInfo>, List<HierarchyInfo>)> m_LoadedNodes
            = new Dictionary<NodeData, (List<GeometryInfo>, List<HierarchyInfo>)>();

        /// <summary>
        /// Results of nodes unloaded while expanding. They are kept intact, with render objects not
        /// destroyed, so a later LoadNodeAsync for the same node returns them without reloading.
        /// </summary>
        readonly Dictionary<NodeData, (List<GeometryInfo>, List<HierarchyInfo>)> m_HiddenLoadedNodes
            = new Dictionary<NodeData, (List<GeometryInfo>, List<HierarchyInfo>)>();

        public NodeLoader(IRenderObjectLifecycle lifecycle)
        {
            m_Lifecycle = lifecycle;
        }

        public void AddUriLoader(ModelStreamId id, IUriLoader loader)
        {
            // Dictionary.Add, so registering the same id twice throws ArgumentException.
            m_Loaders.Add(id, loader);
        }

        public void RemoveUriLoader(ModelStreamId id)
        {
            m_Loaders.Remove(id);
        }

        public Task<LoadResult> LoadNodeAsync(NodeTransition node, CancellationToken token)
        {
            return LoadNodeAsync(node.Node, token);
        }

        public async Task UnloadNodesAsync(IReadOnlyCollection<NodeTransition> nodes, CancellationToken token)
        {
            var tasks = new List<Task>();

            foreach (var node in nodes)
            {
                // Every node leaves the shown set here, whether it is then cached or destroyed.
                m_LoadedNodes.Remove(node.Node, out var loaded);
                // An expanding node keeps its objects alive in the hidden cache, and nothing is
                // destroyed or unloaded for it.
                if (node.IsExpanding)
                {
                    m_HiddenLoadedNodes.Add(node.Node, loaded);
                    continue;
                }

                var (geometries, hierarchies) = loaded;
                var loader = m_Loaders[node.Node.ModelStreamId];
                foreach (var geometry in geometries)
                {
                    var renderObject = geometry.RenderObject;
                    // The destroying hook is awaited one geometry at a time, before the loader
                    // releases the decoded data, so presenter and picker entries are removed
                    // first.
                    await m_Lifecycle.ExecuteOnRenderObjectDestroyingAsync(renderObject, token);

                    // Children[0] is the decoded object that CreateRoot attached under the
                    // synthetic root. The root itself came from no loader, so only the child is
                    // handed back. The unload task is collected, not awaited here.
                    tasks.Add(loader.UnloadAsync(renderObject.Children[0], token));
                    // Materials and textures of the whole tree, root included, are released right
                    // away on this path.
                    Unload(renderObject);
                }

                foreach (var hierarchy in hierarchies)
                {
                    tasks.Add(loader.UnloadAsync(hierarchy.Hierarchy, token));
                }
            }

            // All loader unloads run concurrently and are awaited together, so a failure in any of
            // them surfaces as the exception of this call.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// <see cref="System.IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(m_Disposed);
        }

        void Dispose(bool disposed)
        {
            if (disposed)
            {
                return;
            }

            m_Disposed = true;

            // Shown and hidden geometries are merged with Union, which drops repeats under
            // GeometryInfo's equality, so each render-object tree is released once.
            var distinctGeometries = m_LoadedNodes.Values.SelectMany(x => x.Item1).Union(m_HiddenLoadedNodes.Values.SelectMany(x => x.Item1));
            foreach (var geometry in distinctGeometries)
            {
                Unload(geometry.RenderObject);
            }
        }

        /// <summary>
        /// Walks the render-object tree breadth-first and releases every material wrapper along
        /// with the textures its Unity material references. Null child lists and null materials are
        /// skipped.
        /// </summary>
        static void Unload(RenderObjectData data)
        {
            var queue = new Queue<RenderObjectData>();
            queue.Enqueue(data);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                current.Children?.ForEach(each => queue.Enqueue(each));
                foreach (var material in current.Materials ?? Enumerable.Empty<StreamingMaterialWrapper>())
                {
                    // ToList forces the texture lookup now, while the material is still held.
                    // Without it, the lazy query would run only after the Dispose below.
                    var textures = (material?.Material.UnityMaterial?.GetTexturePropertyNames() ?? Enumerable.Empty<string>())
                       .Select(name => material?.Material.UnityMaterial.GetTexture(name))
                       .Where(t => t != null).ToList();

                    material?.Dispose();
                    textures.ForEach(UnityEngine.Object.Destroy);
                }
            }
        }

        /// <summary>
        /// Serves a node from the hidden cache when possible, moving it back to the shown set with
        /// LoadCodes.None. Otherwise it starts one loader request per URI of the node, waits for
        /// all of them, and turns each result into a geometry or hierarchy entry.
        /// </summary>
        async Task<LoadResult> LoadNodeAsync(NodeData node, CancellationToken token)
        {
            if (m_HiddenLoadedNodes.Remove(node, out var load))
            {
                m_LoadedNodes.Add(node, load);
                return new LoadResult(LoadCodes.None, node, load.Item1, load.Item2);
            }

            var results = new List<Task<UriLoadResult>>();
            foreach (var uri in node.Uris)
            {
                // Every URI of the node is resolved against the same base URI.
                var origin = node.Uris.GetBaseUri();
                results.Add(m_Loaders[node.ModelStreamId].LoadAsync(uri, origin, token));
            }

            await Task.WhenAll(results);
            var geometries = new List<GeometryInfo>();
            var hierarchies = new List<HierarchyInfo>();
            var error = LoadCodes.None;
            // Results are read in URI order, not completion order, because the task list keeps
            // start order.
            foreach (var result in results.Select(x => x.Result))
            {
                // Error codes are combined with bitwise OR, so the returned code carries every
                // flag any URI reported, even when other URIs succeeded.
                error |= result.Error;
                // A result with a render object is treated as geometry even if it also has a
                // hierarchy. A result with neither contributes only its error.
                if (result.RenderObject != null)
                {
                    var renderObject = CreateRoot(node, result.RenderObject, result.Uri);
                    var cost = CalculateResourceUsage(renderObject);
                    geometries.Add(new GeometryInfo(result.Uri.Uri, cost, renderObject));
                    // The created hook is awaited per geometry, so presenter objects exist before
                    // the LoadResult is returned.
                    await m_Lifecycle.ExecuteOnRenderObjectCreatedAsync(renderObject, token);
                }
                else if (result.Hierarchy != null)
                {
                    hierarchies.Add(new HierarchyInfo(result.Uri.Uri, node.Id, result.Hierarchy, node.Uris.GetBaseUri()));
                }
            }

            // Dictionary.Add, so loading a node that is already shown throws ArgumentException.
            m_LoadedNodes.Add(node, (geometries, hierarchies));

            return new LoadResult(error, node, geometries, hierarchies);
        }

        /// <summary>
        /// Sums triangles, vertices and main-texture pixels over the whole tree with an explicit
        /// stack. Triangles per submesh are the index count divided by 3, so 36 indices give 12. A
        /// 512×512 main texture adds 262144 pixels, and a material without a main texture adds 0.
        /// </summary>
        static ResourceRequest CalculateResourceUsage(RenderObjectData renderObject)
        {
            var stack = new Stack<RenderObjectData>();
            stack.Push(renderObject);

            var triangles = 0;
            var vertices = 0;
            var textures = 0;

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current.Children != null)
                {
                    foreach (var child in current.Children)
                    {
                        stack.Push(child);
                    }
                }

                if (current.Mesh != null)
                {
                    var tris = 0;
                    for (var i = 0; i < current.Mesh.subMeshCount; i++)
                    {
                        tris += (int)current.Mesh.GetIndexCount(i) / 3;
                    }

                    triangles += tris;
                    vertices += current.Mesh.vertexCount;

                    // Texture cost is counted only for objects that carry a mesh.
                    textures += current.Materials.Sum(x =>
                    {
                        var texture = x.Material.UnityMaterial.mainTexture;
                        if (texture == null)
                        {
                            return 0;
                        }
                        return texture.width * texture.height;
                    });
                }
            }

            return new ResourceRequest(triangles, vertices, textures);
        }

        /// <summary>
        /// Wraps a decoded object in a new root carrying the node's stream id, transform and
        /// streaming metadata (id, absolute bounds, geometric error). The name combines the node id
        /// with the absolute URI, or with "Null" when either is missing.
        /// </summary>
        static RenderObjectData CreateRoot(NodeData data, RenderObjectData child, DataUri uri)
        {
            var root = new RenderObjectData(data.ModelStreamId, data.Transform)
            {
                Name = $"(node {data.Id.Id}) {uri?.Uri?.AbsoluteUri ?? "Null"}",
            };

            var streaming = new StreamingMetadata(data.Id, data.AbsoluteBounds, data.GeometricError);
            root.SetMetadata(streaming);
            root.AddChild(child);
            return root;
        }
    }
}
