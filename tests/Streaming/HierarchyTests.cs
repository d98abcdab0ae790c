/*
 * Checks how the expansion provider reads a tileset from disk, and how the target-state controller
 * and expansion evaluator choose which nodes to expand. The first test writes two tileset files to
 * a fresh temporary folder. It then plays the processor's part through StreamAsync, which
 * completes one expansion per round and reports back any nested tileset it loads, so its nodes
 * join the hierarchy. The other tests build small hierarchies directly with AddNode and drive the
 * controller with a camera, or the evaluator with fixed target states. Dispose removes the
 * temporary folder once each test finishes.
 */
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.HierarchyLoader;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Tests.Streaming;

/// <summary>
/// The tileset hierarchy of a model: reading it, attaching nested tilesets, and choosing what to expand.
/// Tileset positions are right-handed z-up; the scene's are (-x, z, -y) of them.
/// </summary>
public sealed class HierarchyTests : IDisposable
{
    /// <summary>
    /// Root box centred at (0, 0, 5) with half-axes 10, 20 and 5; its column-major transform moves
    /// it by (100, 200, 300). Its children are a radius-2 sphere with a lower-case "add", and a
    /// region tile that points to the nested tileset.
    /// </summary>
    const string k_Tileset = """
        {
          "asset": { "version": "1.1" },
          "geometricError": 500,
          "root": {
            "boundingVolume": { "box": [0, 0, 5, 10, 0, 0, 0, 20, 0, 0, 0, 5] },
            "geometricError": 100,
            "refine": "REPLACE",
            "transform": [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 100, 200, 300, 1],
            "content": { "uri": "root.glb" },
            "children": [
              { "boundingVolume": { "sphere": [0, 0, 0, 2] }, "geometricError": 0, "refine": "add", "content": { "uri": "tiles/a.glb" } },
              { "boundingVolume": { "region": [0, 0, 0.001, 0.001, 0, 10] }, "geometricError": 10, "content": { "uri": "sub/tileset.json" } }
            ]
          }
        }
        """;

    /// <summary>
    /// A unit box (half-axes 1) at the origin of its host tile.
    /// </summary>
    const string k_NestedTileset = """
        {
          "asset": { "version": "1.1" },
          "geometricError": 10,
          "root": { "boundingVolume": { "box": [0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1] }, "geometricError": 0, "content": { "uri": "c.glb" } }
        }
        """;

    /// <summary>
    /// Unique per test-class instance, so tests never share files.
    /// </summary>
    readonly string m_Folder = Path.Combine(Path.GetTempPath(), "hierarchy-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(m_Folder))
            Directory.Delete(m_Folder, true);
    }

    [Fact]
    public async Task TilesetIsReadIntoSceneAxesWithItsNestedTilesetUnderItsHost()
    {
        Directory.CreateDirectory(Path.Combine(m_Folder, "sub"));
        File.WriteAllText(Path.Combine(m_Folder, "tileset.json"), k_Tileset);
        File.WriteAllText(Path.Combine(m_Folder, "sub", "tileset.json"), k_NestedTileset);
        var tilesetUri = new Uri(Path.Combine(m_Folder, "tileset.json"));
        var modelId = ModelStreamId.Create();
        var (provider, _) = CreateProvider(modelId, new FixedObserver(0f));
        // The content loader runs dispatched actions inline, and only JSON content goes to it.
        var loader = new UriLoader(ResourceProviderFactory.CreateFileStreamProvider(),
            new List<LoaderRegistry> { new(new HlodContentLoader(modelId, action => action()), new[] { DataType.Json }) });

        // The base URI is the tileset's folder, so relative content URIs resolve beside it.
        var added = provider.AddRootTileset(modelId, HierarchyLoaderFactory.CreateNode(tilesetUri), new Uri(tilesetUri, "."));
        var nodes = await StreamAsync(provider, loader);
        // Awaited after the streaming loop, which is what drives the provider.
        await added;

        // Each node is expected to carry exactly one URI, resolved against the tileset's location;
        // the nested c.glb resolves under sub/.
        NodeData Node(string path) => nodes.Single(n => n.Uris.Single().Uri == new Uri(tilesetUri, path));
        var root = Node("root.glb");
        var sphere = Node("tiles/a.glb");
        var region = Node("sub/tileset.json");
        var nested = Node("sub/c.glb");

        // Box (0,0,5) ± (10,20,5) moved by (100,200,300).
        Assert.Equal(new double3(-100, 305, -200), root.AbsoluteBounds.Center);
        // Full extents (20, 40, 10) in tileset axes, with y and z swapped: (20, 10, 40).
        Assert.Equal(new double3(20, 10, 40), root.AbsoluteBounds.Size);
        // Translation (100, 200, 300) maps to (-100, 300, -200).
        Assert.Equal(new double3(-100, 300, -200), root.Transform.c3.xyz);
        Assert.Equal(RefinementMode.Replace, root.RefinementMode);

        // Sphere centre (0, 0, 0) in the root's frame moves to the root's translation; size 4 is
        // twice the radius.
        Assert.Equal(new double3(-100, 300, -200), sphere.AbsoluteBounds.Center);
        Assert.Equal(new double3(4, 4, 4), sphere.AbsoluteBounds.Size);
        // The lower-case "add" is read as Add.
        Assert.Equal(RefinementMode.Add, sphere.RefinementMode);

        // A region ignores the transform: 0 to 0.001 radians of latitude and longitude, 0 to 10 m high, on WGS 84.
        AssertNear(new double3(-6378147.0, 0, -6378.146), region.AbsoluteBounds.Min);
        AssertNear(new double3(-6378130.643, 6335.448, 0), region.AbsoluteBounds.Max);
        // With no refine of its own, the region tile reads as Replace.
        Assert.Equal(RefinementMode.Replace, region.RefinementMode);

        // The nested root hangs under its host tile, in the host's frame: the unit box at (100,200,300).
        Assert.Equal(region.Id, nested.ParentId);
        Assert.Equal(region.Id, nested.RootId);
        // Centre (0, 0, 0) in the host's frame gives the host's translation; size 2 is twice the
        // half-axis 1.
        Assert.Equal(new double3(-100, 300, -200), nested.AbsoluteBounds.Center);
        Assert.Equal(new double3(2, 2, 2), nested.AbsoluteBounds.Size);

        // The model's world bounds equal the root tile's bounds.
        var bounds = provider.GetWorldBounds(new List<ModelStreamId> { modelId }).Single();
        Assert.Equal(root.AbsoluteBounds, bounds.Bounds);
    }

    [Fact]
    public void ARotatedBoxIsBoundedByItsCorners()
    {
        // Half-axes (1,1,0), (-1,1,0), (0,0,1): the box turned 45 degrees about z reaches 2 along x and y.
        var box = new HlodSchema.BoundingVolume { Box = new double[] { 0, 0, 0, 1, 1, 0, -1, 1, 0, 0, 0, 1 } };

        // Corners reach 1 + 1 = 2 along x and y and 1 along z, so the size is (4, 4, 2) with the
        // identity transform.
        Assert.Equal(new double3(4, 4, 2), box.ToDoubleBounds(double4x4.identity).Size);
    }

    [Fact]
    public void AFailedExpansionIsOfferedAgain()
    {
        var modelId = ModelStreamId.Create();
        var (provider, _) = CreateProvider(modelId, new FixedObserver(0f));
        // The folder is not created in this test; the expansion is completed as failed by hand
        // either way.
        _ = provider.AddRootTileset(modelId, HierarchyLoaderFactory.CreateNode(new Uri(Path.Combine(m_Folder, "tileset.json"))), new Uri(m_Folder + "/"));

        provider.Update();
        var failed = provider.GetNextExpansion();
        var nodes = failed.NodesToDisplay.Select(n => n.Node).ToList();
        // ExpansionCode.Other marks the expansion as failed, so the next Update offers the same
        // nodes again.
        failed.Complete(ExpansionCode.Other);
        provider.Update();
        var again = provider.GetNextExpansion();

        Assert.False(again.IsEmpty());
        Assert.Equal(nodes, again.NodesToDisplay.Select(n => n.Node));
    }

    [Fact]
    public void CameraNearATileExpandsItAndFarCollapsesItAfterTheUnloadDelay()
    {
        var modelId = ModelStreamId.Create();
        var hierarchy = new BoundingVolumeHierarchy();
        var states = new EditNodeStates(hierarchy, default);
        // The top node always expands and has empty bounds and an error of float.MaxValue; the
        // tile and the leaf share one 4-unit box centred at z = 10.
        var top = AddNode(states, hierarchy.RootNode, modelId, DoubleBounds.Empty, float.MaxValue, alwaysExpand: true);
        var tile = AddNode(states, top, modelId, new DoubleBounds(new double3(0, 0, 10), new double3(4, 4, 4)), 1f);
        var leaf = AddNode(states, tile, modelId, new DoubleBounds(new double3(0, 0, 10), new double3(4, 4, 4)), 0f);
        var models = new ModelTransformCollection();
        // The model is moved by 1000 along x, so the world bounds differ from the stored ones.
        models.Add(modelId, Accessor(new TransformValues(new double3(1000, 0, 0), quaternion.identity, 1f)));
        var controller = new TargetStateController(hierarchy, states, Accessor(TransformValues.Identity), models);
        var camera = new GameObject("Camera").AddComponent<Camera>();
        var observers = new IStageObserver[] { new CameraObserver(camera, 4f) };

        // The model is moved by 1000 on x, so the camera is inside the tile's world bounds.
        camera.transform.position = new Vector3(1000, 0, 10);
        controller.UpdateTargetState(observers);
        // Time 1: the tile is expanded. The leaf, with error 0 and no children, stays collapsed.
        Assert.True(states.GetTargetState(tile, 1).IsExpanded);
        Assert.True(states.GetTargetState(leaf, 1).IsCollapsed);

        camera.transform.position = new Vector3(0, 0, -5000);
        controller.UpdateTargetState(observers);
        Assert.True(states.GetTargetState(tile, 10).IsExpanded);
        // After the camera moves away, the tile still reads as expanded at time 10 and collapsed
        // at 12.5, so the unload delay ends between the two.
        Assert.True(states.GetTargetState(tile, 12.5).IsCollapsed);
    }

    [Fact]
    public void NearerDetailIsExpandedFirst()
    {
        var modelId = ModelStreamId.Create();
        var hierarchy = new BoundingVolumeHierarchy();
        var states = new EditNodeStates(hierarchy, default);
        var top = AddNode(states, hierarchy.RootNode, modelId, DoubleBounds.Empty, float.MaxValue, alwaysExpand: true);
        // A tall tile spanning z from 10 to 210, containing both children.
        var tile = AddNode(states, top, modelId, new DoubleBounds(new double3(0, 0, 110), new double3(10, 10, 200)), 2000f);
        // The far child is added first, so only the priority can put the near one ahead.
        var far = AddNode(states, tile, modelId, new DoubleBounds(new double3(0, 0, 200), new double3(4, 4, 4)), 1000f);
        var near = AddNode(states, tile, modelId, new DoubleBounds(new double3(0, 0, 20), new double3(4, 4, 4)), 1000f);
        AddNode(states, far, modelId, new DoubleBounds(new double3(0, 0, 200), new double3(4, 4, 4)), 0f);
        AddNode(states, near, modelId, new DoubleBounds(new double3(0, 0, 20), new double3(4, 4, 4)), 0f);
        var models = new ModelTransformCollection();
        models.Add(modelId, Accessor(TransformValues.Identity));
        var camera = new GameObject("Camera").AddComponent<Camera>();
        // The camera stays at its default position, the origin, so the near child (z = 20) is
        // closer than the far one (z = 200).
        new TargetStateController(hierarchy, states, Accessor(TransformValues.Identity), models)
            .UpdateTargetState(new IStageObserver[] { new CameraObserver(camera, 4f) });

        var expansions = new ExpansionEvaluatorV2(states, states, hierarchy, hierarchy).GetAllExpansions();

        var expanded = expansions.Where(e => e.IsExpanding).Select(e => e.Node.Id).ToList();
        // Parents come before their children, and the near child comes before the far one.
        Assert.Equal(new[] { hierarchy.RootNode, top, tile, near, far }, expanded);
    }

    [Fact]
    public void ACollapsedTileKeepsItsParentsIndex()
    {
        var modelId = ModelStreamId.Create();
        var hierarchy = new BoundingVolumeHierarchy();
        var states = new EditNodeStates(hierarchy, default);
        var top = AddNode(states, hierarchy.RootNode, modelId, DoubleBounds.Empty, float.MaxValue);
        var tile = AddNode(states, top, modelId, new DoubleBounds(new double3(0, 0, 10), new double3(4, 4, 4)), 1f);
        AddNode(states, tile, modelId, new DoubleBounds(new double3(0, 0, 10), new double3(4, 4, 4)), 0f);

        // Only the hierarchy root and the top node are expanded here, so the tile shows up as a
        // collapsed entry.
        var expansions = new ExpansionEvaluatorV2(new ExpandedOnly(hierarchy.RootNode, top), states, hierarchy, hierarchy).GetAllExpansions();

        var collapsed = expansions.Single(e => e.Node.Id == tile);
        Assert.False(collapsed.IsExpanding);
        // ParentIndex is a position in the returned list, the position of the top node's entry.
        Assert.Equal(expansions.FindIndex(e => e.Node.Id == top), collapsed.ParentIndex);
    }

    static (ExpansionProviderV2, ModelTransformCollection) CreateProvider(ModelStreamId modelId, IStageObserver observer)
    {
        var models = new ModelTransformCollection();
        models.Add(modelId, Accessor(TransformValues.Identity));
        // Budgets large enough that the limiter never holds back an expansion.
        var limiter = MemoryFactory.CreateResourceLimiter(new ResourceRequest(long.MaxValue / 4, long.MaxValue / 4, long.MaxValue / 4));
        return (new ExpansionProviderV2(Accessor(TransformValues.Identity), models, limiter, new List<IStageObserver> { observer }), models);
    }

    /// <summary>
    /// Plays the processor's part until nothing is left to expand: each node shown is loaded, and what its tileset
    /// URIs hold is reported back. Geometry is left out.
    /// </summary>
    static async Task<List<NodeData>> StreamAsync(ExpansionProviderV2 provider, UriLoader loader)
    {
        var shown = new List<NodeData>();
        // At most 20 rounds; if it has not settled by then, the method throws.
        for (var i = 0; i < 20; i++)
        {
            provider.Update();
            var target = provider.GetNextExpansion();
            if (target.IsEmpty())
                return shown;

            while (target.HasNextNode())
            {
                var node = target.GetNextNodeToDisplay().Node;
                shown.Add(node);
                var baseUri = node.Uris.GetBaseUri();
                var hierarchies = new List<HierarchyInfo>();
                // Only JSON URIs are loaded, as nested tilesets; each result is reported against
                // the node that holds it.
                foreach (var uri in node.Uris.Where(u => u.Uri.LocalPath.EndsWith(".json")))
                {
                    var result = await loader.LoadAsync(uri, baseUri, CancellationToken.None);
                    hierarchies.Add(new HierarchyInfo(uri.Uri, node.Id, result.Hierarchy, baseUri));
                }

                // Reported with no geometry, only the hierarchies found.
                target.SetNodeInfo(new NodePayloadInfo(node, default, Array.Empty<GeometryInfo>(), hierarchies));
            }

            // Each round completes successfully, so the next Update can offer the next level.
            target.Complete(ExpansionCode.Complete);
        }

        throw new InvalidOperationException("The expansion did not settle.");
    }

    static NodeId AddNode(EditNodeStates states, NodeId parent, ModelStreamId modelId, DoubleBounds bounds, float geometricError, bool alwaysExpand = false)
    {
        var data = new NodeData
        {
            AbsoluteBounds = bounds,
            AlwaysExpand = alwaysExpand,
            DetailMultiplier = 1f,
            GeometricError = geometricError,
            ModelStreamId = modelId,
            ParentId = parent,
            Transform = double4x4.identity,
        };
        // The id comes from the node states and is written back into the data before it is
        // returned.
        data.Id = states.AddNode(parent, data);
        return data.Id;
    }

    /// <summary>
    /// The setter replaces the captured value, so later reads through the getter see it.
    /// </summary>
    static ITransformValuesAccessor Accessor(TransformValues values) => new TransformValuesAccessor(() => values, v => values = v);

    static void AssertNear(double3 expected, double3 actual)
    {
        // Passes when the two points are less than 0.01 apart.
        Assert.True(math.length(expected - actual) < 0.01, $"expected {expected}, got {actual}");
    }

    /// <summary>Target states as the controller leaves them once any unload delay is over.</summary>
    sealed class ExpandedOnly(params NodeId[] expanded) : IEditTargetState
    {
        /// <summary>
        /// Root and top are listed as expanded and every other node is collapsed, whatever the
        /// time. The setters ignore their input, and the error specification is always 1.
        /// </summary>
        public TargetState GetTargetState(NodeId nodeId, double time) => expanded.Contains(nodeId) ? TargetState.Expanded : TargetState.Collapsed;
        public void SetTargetState(NodeId nodeId, TargetState targetState) { }
        public float GetErrorSpecification(NodeId nodeId) => 1f;
        public void SetErrorSpecification(NodeId nodeId, float errorSpecification) { }
        public void SetTimeUntilCollapse(NodeId nodeId, double timeUntilCollapse) { }
    }

    sealed class FixedObserver(float errorSpecification) : IStageObserver
    {
        /// <summary>
        /// Returns the same error specification for any input.
        /// </summary>
        public float GetErrorSpecification(ObserverInputData data) => errorSpecification;
    }
}
