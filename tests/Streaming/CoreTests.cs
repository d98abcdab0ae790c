/*
 * Tests the data streaming library on its own, without the scene program. It covers resource
 * limits from settings, data types by extension, camera observer error, local model requests,
 * main-thread task posting, per-frame time budgets, failure handling in expansion and model
 * removal, decoder state tracking and observable dictionary events. Small classes at the end of
 * the class take the place of the processors, providers, loaders and decoders these tests need,
 * each doing no more than its test checks. Tests that touch frames call PlayerLoop.Reset first,
 * and the Engine collection runs them one after another.
 */
using Unity.Cloud.DataStreaming;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Tests.Streaming;

[Collection("Engine")]
public sealed class CoreTests
{
    [Fact]
    public void SettingsLimitsReachTheResourceLimiter()
    {
        var settings = DataStreamerSettingsBuilder.CreateDefaultBuilder()
            .ConfigureDefaultResourceLimiter(b => b.SetMaxTriangleCount(100).SetMaxVertexCount(200).SetMaxTexelCount(300))
            .Build();
        // The limits are 100, 200 and 300 for the first, second and third counts of a
        // ResourceRequest.
        var limiter = settings.ResourceLimiter;

        Assert.True(limiter.TryAcquire(new ResourceRequest(60, 100, 100)));
        // After 60 are held, another 60 would make 120 > 100, so the request is refused.
        Assert.False(limiter.TryAcquire(new ResourceRequest(60, 10, 10)));
        // 60 + 40 = 100, 100 + 100 = 200 and 100 + 200 = 300 reach the limits exactly, which is
        // allowed.
        Assert.True(limiter.CanAcquire(new ResourceRequest(40, 100, 200)));
        Assert.False(limiter.CanAcquire(new ResourceRequest(0, 0, 201)));
        // Acquire takes the counts without checking, leaving 120 held. While over a limit even an
        // empty request is refused.
        limiter.Acquire(new ResourceRequest(60, 0, 0));
        Assert.False(limiter.CanAcquire(new ResourceRequest(0, 0, 0)));
        // Releasing everything held brings the counts back to zero, so the full limits can be
        // taken at once.
        limiter.Release(new ResourceRequest(120, 100, 100));
        Assert.True(limiter.TryAcquire(new ResourceRequest(100, 200, 300)));
    }

    [Fact]
    public void DataTypesByExtensionAndMimeType()
    {
        // Extension matching ignores case and the folder part of the path; an unknown extension
        // gives null.
        Assert.Same(DataType.Json, DataType.GetByFileExtension("models/tileset.JSON"));
        Assert.Equal("model/gltf-binary", DataType.GetByFileExtension("tiles/0.glb").MimeTypes[0]);
        Assert.Same(DataType.Gltf, DataType.GetByFileExtension("a.gltf"));
        Assert.Null(DataType.GetByFileExtension("readme.txt"));
        Assert.Contains("application/json", DataType.AsciiMimeTypes);
        // The binary glTF type is not in the ASCII MIME type list.
        Assert.DoesNotContain("model/gltf-binary", DataType.AsciiMimeTypes);
    }

    [Fact]
    public void CameraObserverErrorInsideAndOutsideTheView()
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.fieldOfView = 60;
        var observer = StageObserverFactory.CreateCameraObserver(camera, 4);
        // Builds a box centred at distance z in front of the camera, which sits at the origin
        // facing +z.
        static ObserverInputData At(double z) => new(new DoubleBounds(new double3(0, 0, z), new double3(2, 2, 2)));

        var near = observer.GetErrorSpecification(At(11));
        var far = observer.GetErrorSpecification(At(101));

        Assert.InRange(near, 0.0001f, 1f);
        // Error grows in proportion to distance: the box at 101 gets ten times the value of the
        // box at 11.
        Assert.Equal(near * 10, far, 3);
        Assert.Equal(0, observer.GetErrorSpecification(At(0)));
        // A box around the camera gives 0, one behind it gives infinity, and a factor of 0 is
        // rejected.
        Assert.Equal(float.PositiveInfinity, observer.GetErrorSpecification(At(-20)));
        Assert.Throws<ArgumentOutOfRangeException>(() => StageObserverFactory.CreateCameraObserver(camera, 0));
    }

    [Fact]
    public async Task StreamableModelRequestsALocalFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tile.glb");
        // Writes an eight-byte file; the .glb extension sets the content type.
        await File.WriteAllBytesAsync(path, new byte[] { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0 });
        var configurator = new ModelConfigurator();
        configurator.FromUri(new Uri(path));
        var model = configurator.StreamableModel;

        var root = await model.GetRootUriAsync(default);
        using var whole = await model.Request(root, default);
        // The options give an offset and a length: offset 4 and length 2 return bytes 4 and 5,
        // which are 2 and 0.
        using var range = await model.Request(root, new ResourceRequestOptions(4, 2), default);
        // Offset 6 with length 4 would reach byte 10 of an 8-byte file, so the response reports
        // failure instead of throwing.
        using var pastTheEnd = await model.Request(root, new ResourceRequestOptions(6, 4), default);

        Assert.True(whole.IsSuccessStatusCode);
        Assert.Equal("model/gltf-binary", whole.GetContentType());
        Assert.Equal(8, (await whole.GetContentAsByteAsync()).Length);
        Assert.Equal(new byte[] { 2, 0 }, await range.GetContentAsByteAsync());
        Assert.False(pastTheEnd.IsSuccessStatusCode);
        await Assert.ThrowsAsync<FileNotFoundException>(() => model.Request(new Uri(path + ".missing"), default));
    }

    [Fact]
    public async Task PostedWorkRunsOnTheMainThreadStep()
    {
        var context = new StreamingSynchronizationContext();
        var runner = new TaskRunner(context);
        var ran = new List<string>();

        var first = runner.Run(() => ran.Add("first"), TaskConstraint.MainThread, default);
        var second = runner.Run(() => ran.Add("second"), TaskConstraint.MainThread, default);
        // Work without a constraint runs at once on a thread with no synchronization context, so
        // it sees null.
        var background = await runner.Run(() => SynchronizationContext.Current, TaskConstraint.None, default);
        var cancelled = runner.Run(() => ran.Add("cancelled"), TaskConstraint.MainThread, new CancellationToken(true));

        Assert.Null(background);
        Assert.Empty(ran);
        // The two main-thread tasks and the cancelled one are queued on the context, and none has
        // run yet.
        Assert.Equal(3, context.Length);
        // Draining the context runs the queued work in posting order; the cancelled entry
        // completes as cancelled without running.
        while (context.ScheduleMainThread)
            context.MainThreadProcess();
        await Task.WhenAll(first, second);
        Assert.Equal(new[] { "first", "second" }, ran);
        Assert.True(cancelled.IsCanceled);
    }

    [Fact]
    public void EachFrameRunsPostedWorkWithinItsTimeLimit()
    {
        PlayerLoop.Reset();
        var context = new StreamingSynchronizationContext();
        var presenter = new DefaultPresenterNode(new DefaultPresenter(), 0, new DataSourceCollection());
        using var system = new AsyncStreamingSystem(presenter, new IdleProcessor(), new IdleProcessor(), context, TimeSpan.FromMilliseconds(5));
        var ran = 0;
        // Ten posts of 2 ms each need about 20 ms in all, against a budget of 5 ms per frame.
        for (var i = 0; i < 10; i++)
            context.Post(_ => { Thread.Sleep(2); ran++; }, null);

        system.ProcessFrame();
        var first = ran;
        for (var frame = 0; frame < 10 && ran < 10; frame++)
            system.ProcessFrame();

        // The first frame stops after a few items once the budget is spent; the range 1 to 4
        // allows for timer slack. The rest finish within ten more frames.
        Assert.InRange(first, 1, 4);
        Assert.Equal(10, ran);
    }

    [Fact]
    public async Task AFailedExpansionUnloadsTheNodesThatLoadedWithTheirOwnFlags()
    {
        NodeTransition Node(bool isExpanding) => new(isExpanding, new NodeData());
        var failed = Node(true);
        // Three nodes: the failing expanding one, then one that is not expanding and one that is.
        var target = new FixedTarget(failed, Node(false), Node(true));
        var loader = new FailingNodeLoader(failed.Node);
        using var processor = new Processor(new OneTargetProvider(target), loader, null);

        await processor.ExecuteAsync(default);

        Assert.Equal(ExpansionCode.Other, target.Code);
        // The target completes with ExpansionCode.Other, and only the two nodes that loaded are
        // unloaded, as the same transitions with their own isExpanding flags.
        Assert.Equal(target.NodesToDisplay.Skip(1), loader.Unloaded);
    }

    [Fact]
    public void AFailedModelRemovalCanBeTriedAgain()
    {
        PlayerLoop.Reset();
        // The first DestroyStreamAsync call fails, so the first Remove fails.
        var stageManager = new IdleProcessor { DestroyFailures = 1 };
        using var presenter = new DefaultPresenterNode(new DefaultPresenter(), 0, new DataSourceCollection());
        var models = new ModelCollectionV2(stageManager, presenter, new ModelTransformCollection());
        var removed = new List<IModelStream>();
        models.ModelRemoved.Subscribe(removed.Add);
        var model = models.Add(c => c.FromUri(new Uri("file:///models/tileset.json")));

        models.Remove(model);
        models.Remove(model);

        Assert.Equal(2, stageManager.Destroys);
        // The second Remove calls destroy again and succeeds, so Destroys is 2, and ModelRemoved
        // is raised once, only for the removal that worked.
        Assert.Equal(new[] { model }, removed);
    }

    [Fact]
    public void DecoderStateFollowsEveryDecoderState()
    {
        var decoder = new StateDecoder();
        using var state = new DecoderState(decoder);

        decoder.Change(DataSourceDecoder.State.Evaluating);
        decoder.Change(DataSourceDecoder.State.Idle);
        // Evaluating followed by Idle counts as evaluated; moving on to Processing and Processed
        // no longer does.
        Assert.True(state.WasEvaluated());
        decoder.Change(DataSourceDecoder.State.Processing);
        decoder.Change(DataSourceDecoder.State.Processed);
        Assert.False(state.WasEvaluated());
    }

    [Fact]
    public void DictionaryHandlersMaySubscribeAndUnsubscribeWhileNotified()
    {
        var dictionary = new ObservableDictionary<int, string>();
        var seen = new List<string>();
        Action<int> once = null;
        // Removes itself during the first notification, so it sees only key 1.
        once = key => { seen.Add($"once {key}"); dictionary.KeyAdded.Unsubscribe(once); };
        Action<int, string> entry = null;
        // Removes itself and adds a new handler during the notification for key 1. The new handler
        // is still called for that same key, so "entry 1" appears, and it is called once more for
        // key 2.
        entry = (key, value) => { dictionary.EntryAdded.Unsubscribe(entry); dictionary.EntryAdded.Subscribe((k, v) => seen.Add($"entry {k}")); };
        dictionary.KeyAdded.Subscribe(once);
        dictionary.KeyAdded.Subscribe(key => seen.Add($"key {key}"));
        dictionary.EntryAdded.Subscribe(entry);

        dictionary.Add(1, "a");
        dictionary.Add(2, "b");

        // The handler for all keys runs for both keys, after "once 1" for the first.
        Assert.Equal(new[] { "once 1", "key 1", "entry 1", "key 2", "entry 2" }, seen);
    }

    /// <summary>
    /// Does no processing. Each DestroyStreamAsync call first counts itself in Destroys, then fails
    /// while that count is at most DestroyFailures.
    /// </summary>
    sealed class IdleProcessor : IProcessor, IStageManager
    {
        public int DestroyFailures;
        public int Destroys;
        public Task ExecuteAsync(CancellationToken token) => Task.CompletedTask;
        public Task<bool> WaitIdleStateAsync(CancellationToken token) => Task.FromResult(false);
        public void Dispose() { }
        public Task InstantiateStreamAsync(ModelSource source) => Task.CompletedTask;
        public Task DestroyStreamAsync(ModelStream stream) => ++Destroys <= DestroyFailures ? Task.FromException(new IOException("destroy failed")) : Task.CompletedTask;
        public Task WaitModelsInitializedAsync() => Task.CompletedTask;
        public Task<List<ModelBounds>> GetWorldBoundsAsync(List<ModelStreamId> streamIds) => Task.FromResult(new List<ModelBounds>());
    }

    /// <summary>Offers one target, then nothing.</summary>
    sealed class OneTargetProvider(IExpansionTarget target) : IExpansionProvider
    {
        IExpansionTarget m_Target = target;
        /// <summary>
        /// Hands out the target on the first call and ExpansionTarget.Empty on every later one.
        /// </summary>
        public IExpansionTarget GetNextExpansion() { var next = m_Target ?? ExpansionTarget.Empty; m_Target = null; return next; }
        public Task AddRootTileset(ModelStreamId modelId, IHierarchyNode hierarchy, Uri baseUri) => Task.CompletedTask;
        public void AddTileset(NodeId parent, IHierarchyNode hierarchy, Uri baseUri) { }
        public List<ModelBounds> GetWorldBounds(List<ModelStreamId> streamIds) => new();
        public void Update() { }
        public void ForceRefresh() { }
    }

    /// <summary>
    /// Gives out its nodes in order and records the code the processor completes it with.
    /// </summary>
    sealed class FixedTarget(params NodeTransition[] nodes) : IExpansionTarget
    {
        int m_Next;
        public ExpansionCode? Code;
        public IReadOnlyList<NodeTransition> NodesToDisplay => nodes;
        public IReadOnlyCollection<NodeTransition> NodesToHide => Array.Empty<NodeTransition>();
        public bool HasNextNode() => m_Next < nodes.Length;
        public NodeTransition GetNextNodeToDisplay() => nodes[m_Next++];
        public void SetNodeInfo(NodePayloadInfo nodeInfo) { }
        public bool IsEmpty() => false;
        public bool IsInvalid() => false;
        public Task<bool> HasDependencyFailuresAsync(CancellationToken token) => Task.FromResult(false);
        public void Complete(ExpansionCode code) => Code = code;
    }

    /// <summary>Loads every node at once, with a network error for one of them, and records what is unloaded.</summary>
    sealed class FailingNodeLoader(NodeData failing) : INodeLoader
    {
        public readonly List<NodeTransition> Unloaded = new();
        public void AddUriLoader(ModelStreamId id, IUriLoader loader) { }
        public void RemoveUriLoader(ModelStreamId id) { }
        /// <summary>
        /// Fails the one given node with a network error; every other node loads with no geometry
        /// and no hierarchy.
        /// </summary>
        public Task<LoadResult> LoadNodeAsync(NodeTransition node, CancellationToken token) => Task.FromResult(new LoadResult(
            node.Node == failing ? LoadCodes.NetworkError : LoadCodes.None, node.Node, Array.Empty<GeometryInfo>(), Array.Empty<HierarchyInfo>()));
        public Task UnloadNodesAsync(IReadOnlyCollection<NodeTransition> nodes, CancellationToken token) { Unloaded.AddRange(nodes); return Task.CompletedTask; }
        public void Dispose() { }
    }

    /// <summary>A decoder whose state the test moves.</summary>
    sealed class StateDecoder() : DataSourceDecoder(1)
    {
        public void Change(State state) => ChangeState(state);
        public override bool ScheduleMainThread => false;
        public override bool IsProcessing => false;
        public override void MainThreadUpKeep() { }
        public override void MainThreadProcess() { }
        protected override void Dispose(bool dispose) { }
        public override void AddDataSource(ModelSource source) { }
        public override void MarkModelStreamForRemoval(ModelStream model) { }
        public override Task<List<ModelBounds>> GetBoundsAsync(List<ModelStreamId> streamIds) => Task.FromResult(new List<ModelBounds>());
    }
}
