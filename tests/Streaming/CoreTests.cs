using Unity.Cloud.DataStreaming;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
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
        var limiter = settings.ResourceLimiter;

        Assert.True(limiter.TryAcquire(new ResourceRequest(60, 100, 100)));
        Assert.False(limiter.TryAcquire(new ResourceRequest(60, 10, 10)));
        Assert.True(limiter.CanAcquire(new ResourceRequest(40, 100, 200)));
        Assert.False(limiter.CanAcquire(new ResourceRequest(0, 0, 201)));
        limiter.Acquire(new ResourceRequest(60, 0, 0));
        Assert.False(limiter.CanAcquire(new ResourceRequest(0, 0, 0)));
        limiter.Release(new ResourceRequest(120, 100, 100));
        Assert.True(limiter.TryAcquire(new ResourceRequest(100, 200, 300)));
    }

    [Fact]
    public void DataTypesByExtensionAndMimeType()
    {
        Assert.Same(DataType.Json, DataType.GetByFileExtension("models/tileset.JSON"));
        Assert.Equal("model/gltf-binary", DataType.GetByFileExtension("tiles/0.glb").MimeTypes[0]);
        Assert.Same(DataType.Gltf, DataType.GetByFileExtension("a.gltf"));
        Assert.Null(DataType.GetByFileExtension("readme.txt"));
        Assert.Contains("application/json", DataType.AsciiMimeTypes);
        Assert.DoesNotContain("model/gltf-binary", DataType.AsciiMimeTypes);
    }

    [Fact]
    public void CameraObserverErrorInsideAndOutsideTheView()
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.fieldOfView = 60;
        var observer = StageObserverFactory.CreateCameraObserver(camera, 4);
        static ObserverInputData At(double z) => new(new DoubleBounds(new double3(0, 0, z), new double3(2, 2, 2)));

        var near = observer.GetErrorSpecification(At(11));
        var far = observer.GetErrorSpecification(At(101));

        Assert.InRange(near, 0.0001f, 1f);
        Assert.Equal(near * 10, far, 3);
        Assert.Equal(0, observer.GetErrorSpecification(At(0)));
        Assert.Equal(float.PositiveInfinity, observer.GetErrorSpecification(At(-20)));
        Assert.Throws<ArgumentOutOfRangeException>(() => StageObserverFactory.CreateCameraObserver(camera, 0));
    }

    [Fact]
    public async Task StreamableModelRequestsALocalFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tile.glb");
        await File.WriteAllBytesAsync(path, new byte[] { 0x67, 0x6C, 0x54, 0x46, 2, 0, 0, 0 });
        var configurator = new ModelConfigurator();
        configurator.FromUri(new Uri(path));
        var model = configurator.StreamableModel;

        var root = await model.GetRootUriAsync(default);
        using var whole = await model.Request(root, default);
        using var range = await model.Request(root, new ResourceRequestOptions(4, 2), default);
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
        var background = await runner.Run(() => SynchronizationContext.Current, TaskConstraint.None, default);
        var cancelled = runner.Run(() => ran.Add("cancelled"), TaskConstraint.MainThread, new CancellationToken(true));

        Assert.Null(background);
        Assert.Empty(ran);
        Assert.Equal(3, context.Length);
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
        for (var i = 0; i < 10; i++)
            context.Post(_ => { Thread.Sleep(2); ran++; }, null);

        system.ProcessFrame();
        var first = ran;
        for (var frame = 0; frame < 10 && ran < 10; frame++)
            system.ProcessFrame();

        Assert.InRange(first, 1, 4);
        Assert.Equal(10, ran);
    }

    sealed class IdleProcessor : IProcessor, IStageManager
    {
        public Task ExecuteAsync(CancellationToken token) => Task.CompletedTask;
        public Task<bool> WaitIdleStateAsync(CancellationToken token) => Task.FromResult(false);
        public void Dispose() { }
        public Task InstantiateStreamAsync(ModelSource source) => Task.CompletedTask;
        public Task DestroyStreamAsync(ModelStream stream) => Task.CompletedTask;
        public Task WaitModelsInitializedAsync() => Task.CompletedTask;
        public Task<List<ModelBounds>> GetWorldBoundsAsync(List<ModelStreamId> streamIds) => Task.FromResult(new List<ModelBounds>());
    }
}
