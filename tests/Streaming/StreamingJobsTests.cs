/*
 * Drives the data streamer end to end against local tileset files and a stubbed cloud service,
 * pumping frames by hand on the test thread. Open resets the player loop, makes its
 * synchronization context current, builds a stage and attaches a camera observer; after that,
 * frames advance only when a test calls Wait, PlayerLoop.RunUntil or PlayerLoop.RunFrame. Dispose
 * closes whichever streamer m_Streamer holds at the end, so tests that close or replace their
 * streamer themselves reassign or null that field. Tiles and Descendants read back the GameObject
 * hierarchy the streamer builds, so assertions can look up content by tile file name.
 */
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.AssetManager;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Runtime.AssetManager;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Cloud.Metadata;
using Unity.Cloud.Metadata.AssetManager;
using Unity.Mathematics;
using UnityEngine;

namespace Tests.Streaming;

/// <summary>
/// The streaming jobs through the stage API, as the program runs them: frames on one thread with the player loop's
/// context current.
/// </summary>
[Collection("Engine")]
public sealed class StreamingJobsTests(CloudServiceFixture cloud) : IDisposable
{
    const string k_StreamableDataset = "3f2e1d0c-b4a5-4c6d-9e8f-7a6b5c4d3e2f";
    /// <summary>
    /// Local path of the same dataset folder that the HTTP test reaches through the stub's storage
    /// route.
    /// </summary>
    static readonly string k_Tileset = Path.Combine(CloudServiceFixture.RepositoryRoot, $"stubs/CloudService/data/files/{k_StreamableDataset}/tileset.json");

    /// <summary>
    /// The streamer Dispose closes; tests that swap or close streamers keep this field pointing at
    /// the one still to be closed.
    /// </summary>
    IDataStreamer m_Streamer;
    Camera m_Camera;

    IStage Open(DataStreamerSettings settings = null)
    {
        // Resetting before installing the context means continuations captured during Open are
        // queued on a fresh loop that runs only as the test pumps frames.
        PlayerLoop.Reset();
        SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
        var root = Path.Combine(CloudServiceFixture.RepositoryRoot, "003_UnityCloudDataStreaming");
        // The guard keeps repeated Open calls within one test, such as the loops over
        // configurations and frame counts, from adding the root more than once.
        if (!Resources.Roots.Contains(root))
            Resources.Roots.Add(root);
        m_Streamer = IDataStreamer.Create();
        var stage = m_Streamer.Open(settings ?? DataStreamerSettingsBuilder.CreateDefaultBuilder().Build());
        m_Camera = new GameObject("Camera").AddComponent<Camera>();
        // The camera starts 20 units in front of the model at height 5, near enough for child
        // tiles to load; tests move it to z = -5000 to force unloading.
        m_Camera.transform.position = new Vector3(0, 5, -20);
        stage.Observers.Add(StageObserverFactory.CreateCameraObserver(m_Camera));
        return stage;
    }

    public void Dispose()
    {
        m_Streamer?.Close();
        SynchronizationContext.SetSynchronizationContext(null);
    }

    static T Wait<T>(Task<T> task)
    {
        // RunUntil pumps frames on this thread until the task completes or the limit is reached;
        // GetResult runs only after completion, so it rethrows a failure rather than blocking.
        Assert.True(PlayerLoop.RunUntil(() => task.IsCompleted, 20), "timed out");
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The plain task is wrapped in a continuation that rethrows its failure and returns 0, reusing
    /// the generic Wait; TaskScheduler.Default keeps that continuation off the player loop's
    /// context.
    /// </summary>
    static void Wait(Task task) => Wait(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default));

    /// <summary>The content GameObjects of the model (one per loaded tile), by tile file name.</summary>
    static Dictionary<string, GameObject> Tiles(IModelStream model)
    {
        // Finds the model's root anywhere in the scene by its Id name; First throws if no such
        // root exists yet.
        var root = PlayerLoop.GetRootGameObjects().SelectMany(Descendants).First(go => go.name == model.Id.ToString());
        // Keys by the text after the last '/', so "tiles/0.glb" becomes "0.glb"; a name without
        // '/' gives -1 + 1 = 0 and is kept whole. ToDictionary throws on duplicate tile names.
        return root.transform.Cast<Transform>().ToDictionary(t => t.name[(t.name.LastIndexOf('/') + 1)..], t => t.gameObject);
    }

    /// <summary>
    /// Depth-first, yielding each object before its children and including the starting object.
    /// </summary>
    static IEnumerable<GameObject> Descendants(GameObject go) => new[] { go }.Concat(go.transform.Cast<Transform>().SelectMany(t => Descendants(t.gameObject)));

    [Fact]
    public void OpenAndCloseRaiseStageEvents()
    {
        var created = new List<IStage>();
        var destroyed = 0;
        var settings = DataStreamerSettingsBuilder.CreateDefaultBuilder().SetMainThreadTimeLimit(TimeSpan.FromMilliseconds(4)).SetDefaultLayer(5)
            .ConfigureDefaultResourceLimiter(b => b.SetMaxTriangleCount(1000)).Build();
        // This streamer subscribes before any stage exists, so its events can be compared with
        // those of the separate streamer Open creates.
        PlayerLoop.Reset();
        var streamer = IDataStreamer.Create();
        streamer.StageCreated.Subscribe(created.Add);
        streamer.StageDestroyed.Subscribe(() => destroyed++);

        var stage = Open(settings);
        // Open built its own streamer, so this streamer's subscriber saw nothing.
        Assert.Empty(created);
        m_Streamer.Close();
        // Handing the field over makes Dispose close this streamer too.
        m_Streamer = streamer;
        Resources.Roots.Add(Path.Combine(CloudServiceFixture.RepositoryRoot, "003_UnityCloudDataStreaming"));
        stage = streamer.Open(settings);
        var late = new List<IStage>();
        // A subscriber added after the stage exists still receives it, as the following assert
        // checks.
        streamer.StageCreated.Subscribe(late.Add);

        Assert.Equal(new[] { stage }, created);
        Assert.Equal(new[] { stage }, late);
        // A streamer holds one stage at a time; opening again while it is open throws.
        Assert.Throws<InvalidOperationException>(() => streamer.Open(settings));
        streamer.Close();
        streamer.Close();
        // The second Close raised no further event.
        Assert.Equal(1, destroyed);
        streamer.StageCreated.Subscribe(late.Add);
        // Once closed, a new subscriber is not replayed the destroyed stage.
        Assert.Single(late);
    }

    [Fact]
    public void ModelFromAFileStreamsNearAndUnloadsFar()
    {
        var stage = Open();
        var added = new List<IModelStream>();
        stage.Models.ModelAdded.Subscribe(added.Add);
        var states = new List<bool>();
        stage.StreamingStateChanged.Subscribe(s => states.Add(s.IsStreamingInProgress));

        var model = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        Wait(stage.WaitUntilLoadedAsync());

        Assert.Equal(new[] { model }, added);
        var tiles = Tiles(model);
        // Near the camera the root tile is refined: its own content is hidden while both children
        // are shown.
        Assert.False(tiles["root.glb"].activeSelf);
        Assert.True(tiles["0.glb"].activeInHierarchy && tiles["1.glb"].activeInHierarchy);
        var wall = Descendants(tiles["0.glb"]).Single(go => go.name == "Wall A");
        Assert.Equal(24, wall.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        // The first two state changes are streaming started, then finished.
        Assert.Equal(new[] { true, false }, states.Take(2));
        var bounds = Wait(stage.GetWorldBoundsAsync());
        Assert.Equal(new double3(0, 5, 0), bounds.Center);
        Assert.Equal(new double3(16, 10, 8), bounds.Size);

        m_Camera.transform.position = new Vector3(0, 5, -5000);
        // Far from the camera the children are unloaded and the root content is shown again.
        Assert.True(PlayerLoop.RunUntil(() => !Tiles(model).ContainsKey("0.glb") && Tiles(model)["root.glb"].activeSelf, 20));
        Assert.False(Tiles(model).ContainsKey("1.glb"));
    }

    [Fact]
    public void TransformsAndVisibilityMoveAndHideTheModel()
    {
        var stage = Open();
        var model = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        Wait(stage.WaitUntilLoadedAsync());
        var modelRoot = Tiles(model)["0.glb"].transform.parent;

        model.Transform.Set(new TransformValues(new double3(10, 0, 0), Quaternion.identity, 2));
        stage.Transform.Set(new TransformValues(new double3(0, 1, 0), Quaternion.identity, 1));
        model.Visibility.Set(false);
        // One frame applies the pending transform and visibility changes.
        PlayerLoop.RunFrame();

        // The model offset (10,0,0) at scale 2 under the stage offset (0,1,0) puts the root at
        // (10,1,0) with lossy scale 2, while the model's own Get still returns its local (10,0,0).
        Assert.Equal(new Vector3(10, 1, 0), modelRoot.position);
        Assert.Equal(new Vector3(2, 2, 2), modelRoot.lossyScale);
        Assert.Equal(new double3(10, 0, 0), model.Transform.Get().Position);
        Assert.False(model.Visibility.Get());
        Assert.False(modelRoot.gameObject.activeInHierarchy);
    }

    [Fact]
    public void RemovingAModelWhileItLoadsRemovesItsNodesAndRoot()
    {
        var stage = Open();
        var removed = new List<IModelStream>();
        stage.Models.ModelRemoved.Subscribe(removed.Add);
        var model = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        // A single frame leaves the model partway through loading when it is removed.
        PlayerLoop.RunFrame();

        stage.Models.Remove(model);

        Assert.True(PlayerLoop.RunUntil(() => removed.Count == 1, 20));
        PlayerLoop.RunFrame();
        Assert.DoesNotContain(PlayerLoop.GetRootGameObjects().SelectMany(Descendants), go => go.name == model.Id.ToString());
        Assert.True(stage.GetWorldBounds().IsEmpty);
    }

    [Fact]
    public void ClosingWhileAModelStreamsReturns()
    {
        var dataset = Wait(cloud.GetDatasetAsync("Streamable"));
        // Closing after 1 through 8 frames catches the streamer at different stages of loading;
        // each pass opens a new streamer.
        for (var frames = 1; frames <= 8; frames++)
        {
            Open().Models.Add(c => c.FromDataset(dataset, cloud.ServiceHttpClient));
            for (var frame = 0; frame < frames; frame++)
            {
                PlayerLoop.RunFrame();
                // The sleep gives background loading time to advance between frames.
                Thread.Sleep(5);
            }

            // Closed off the test thread, so a close that never returns fails the test rather than hanging it.
            var streamer = m_Streamer;
            // Nulled so Dispose does not close this streamer again.
            m_Streamer = null;
            var closing = Task.Run(() =>
            {
                // Close runs with the player loop's context current on the worker thread as well.
                SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
                streamer.Close();
            });
            Assert.True(closing.Wait(TimeSpan.FromSeconds(10)), $"closing after {frames} frames did not return");
        }
    }

    [Fact]
    public void ASecondModelStreamsBesideTheFirstAndStaysWhenTheFirstIsRemoved()
    {
        var stage = Open();
        var removed = new List<IModelStream>();
        stage.Models.ModelRemoved.Subscribe(removed.Add);
        var first = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        Wait(stage.WaitUntilLoadedAsync());

        var second = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        // The first model spans x from -8 to 8 and the second, shifted by 20, spans 12 to 28, so
        // the union has size 36 and centre x = 10.
        second.Transform.Set(new TransformValues(new double3(20, 0, 0), Quaternion.identity, 1));
        Wait(stage.WaitUntilLoadedAsync());

        Assert.True(Tiles(first)["0.glb"].activeInHierarchy && Tiles(first)["1.glb"].activeInHierarchy);
        Assert.True(Tiles(second)["0.glb"].activeInHierarchy && Tiles(second)["1.glb"].activeInHierarchy);
        var bounds = Wait(stage.GetWorldBoundsAsync());
        Assert.Equal(new double3(10, 5, 0), bounds.Center);
        Assert.Equal(new double3(36, 10, 8), bounds.Size);

        stage.Models.Remove(first);
        Assert.True(PlayerLoop.RunUntil(() => removed.Count == 1, 20));
        Wait(stage.WaitUntilLoadedAsync());

        Assert.DoesNotContain(PlayerLoop.GetRootGameObjects().SelectMany(Descendants), go => go.name == first.Id.ToString());
        Assert.True(Tiles(second)["0.glb"].activeInHierarchy && Tiles(second)["1.glb"].activeInHierarchy);
        // With the first model gone only the shifted one remains, centred at x = 20.
        Assert.Equal(new double3(20, 5, 0), stage.GetWorldBounds().Center);

        // The removed model's nodes are not unloaded through its removed loader once the camera leaves.
        m_Camera.transform.position = new Vector3(0, 5, -5000);
        Assert.True(PlayerLoop.RunUntil(() => !Tiles(second).ContainsKey("0.glb") && Tiles(second)["root.glb"].activeSelf, 20));
    }

    [Fact]
    public void ModelOverHttpAndFromAnAssetOrDataset()
    {
        var dataset = Wait(cloud.GetDatasetAsync("Streamable"));
        var asset = Wait(cloud.FindAssetAsync("Office Building"));
        // Only requests made after this count belong to this test.
        var before = cloud.HttpClient.Requests.Count;
        var configurations = new Action<ModelConfigurator>[]
        {
            c => c.FromUri(new Uri($"{cloud.Url}/storage/v1/{k_StreamableDataset}/tileset.json")),
            c => c.FromAsset(asset, cloud.ServiceHttpClient),
            c => c.FromDataset(dataset, cloud.ServiceHttpClient),
        };

        foreach (var configure in configurations)
        {
            var stage = Open();
            var model = stage.Models.Add(configure);
            Wait(stage.WaitUntilLoadedAsync());
            Assert.True(Tiles(model)["0.glb"].activeInHierarchy);
            // Closed before the next Open so each configuration streams on a fresh stage;
            // Dispose's later Close finds it already closed.
            m_Streamer.Close();
        }

        var requests = cloud.HttpClient.Requests.Skip(before).Select(u => u.PathAndQuery).ToList();
        Assert.Contains(requests, r => r.EndsWith("/files/tileset.json?url=true"));
        Assert.Contains(requests, r => r.EndsWith("/files/tiles/0.glb?url=true"));
    }

    [Fact]
    public async Task RootLookupFailures()
    {
        var chair = await cloud.FindAssetAsync("Chair");
        var dataset = await cloud.GetDatasetAsync("Streamable");

        // Root lookup fails differently for an asset that is not a streamable dataset and for a
        // dataset with a named root file it lacks.
        await Assert.ThrowsAsync<ArgumentException>(() => new StreamableDataset(chair, cloud.ServiceHttpClient).GetRootUriAsync(default));
        await Assert.ThrowsAsync<NotFoundException>(() => new StreamableDataset(dataset, "missing.json", cloud.ServiceHttpClient).GetRootUriAsync(default));
        var model = new StreamableDataset(dataset, cloud.ServiceHttpClient);
        await Assert.ThrowsAsync<ArgumentNullException>(() => model.Request(dataset.GetFileUrl("tiles/missing.glb"), default));
    }

    [Fact]
    public void AModelWhoseRootLookupFailsDoesNotHoldUpTheStage()
    {
        var chair = Wait(cloud.FindAssetAsync("Chair"));
        var stage = Open();

        stage.Models.Add(c => c.FromAsset(chair, cloud.ServiceHttpClient));

        // The failed model does not keep the stage from reporting loaded, and it contributes no
        // bounds.
        Wait(stage.WaitUntilLoadedAsync());
        Assert.True(Wait(stage.GetWorldBoundsAsync()).IsEmpty);
    }

    [Fact]
    public void GeometryFromAMetadataPayloadLoadsAByteRange()
    {
        var stage = Open();
        var dataset = Wait(cloud.GetDatasetAsync("Streamable"));
        var repository = new MetadataRepositoryFactory().Create(dataset, cloud.ServiceHttpClient, cloud.ServiceHostResolver);
        // Queries metadata for the record named "Door B" with its geometry included; Single
        // requires exactly one match.
        var door = Wait(AsyncEnumerableExtensions.ToListAsync(repository.Query().WhereFieldEquals(new MetadataPath("Identity", "Name"), "Door B")
            .Select(MetadataPathCollection.None, new OptionalData(OptionalData.Fields.Geometry)), default)).Single();
        var model = stage.Models.Add(c => c.FromDataset(dataset, cloud.ServiceHttpClient));

        using var geometry = Wait(model.LoadGeometryAsync(door.Geometry.Payload, default));
        var root = Wait(geometry.InstantiateAsync(double4x4.identity, default));

        // The root is named after the tile file and the byte range taken from the payload.
        Assert.Equal("0.glb[0,2692]", root.name);
        Assert.Contains(Descendants(root), go => go.name == "Door B" && go.GetComponent<MeshFilter>() != null);
    }

    [Fact]
    public void RaycastMissesAndModifiersJoinTheStage()
    {
        var stage = Open();
        var model = stage.Models.Add(c => c.FromUri(new Uri(k_Tileset)));
        Wait(stage.WaitUntilLoadedAsync());
        var modifier = new RecordingModifier();

        stage.InstanceModifiers.Add(modifier);
        // The ray starts at the camera's position and runs 100 units along +z.
        var hit = Wait(stage.RaycastAsync(new Ray(new Vector3(0, 5, -20), Vector3.forward), 100));

        Assert.False(hit.HasIntersected);
        // Joining the stage gives the modifier an updater.
        Assert.NotNull(modifier.Updater);
        stage.InstanceModifiers.Remove(modifier);
    }

    [Fact]
    public void CameraUtilityFramesBounds()
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        var bounds = new DoubleBounds(new double3(0, 5, 0), new double3(16, 10, 8));

        var utility = new CameraUtility(camera);
        utility.SetView(bounds);
        utility.SetClipPlane(bounds);

        var toCenter = (new Vector3(0, 5, 0) - camera.transform.position).normalized;
        // SetView aims the camera at the centre of the bounds, checked as a direction within a dot
        // product of 0.999.
        Assert.True(Vector3.Dot(toCenter, camera.transform.forward) > 0.999f);
        // SetClipPlane puts the far plane beyond the distance to the centre.
        Assert.True(camera.farClipPlane > (camera.transform.position - new Vector3(0, 5, 0)).magnitude);
    }

    /// <summary>
    /// Exposes the protected InstanceUpdater so a test can see whether the stage assigned one.
    /// </summary>
    sealed class RecordingModifier : InstanceModifier
    {
        public IInstanceUpdater Updater => InstanceUpdater;
    }
}
