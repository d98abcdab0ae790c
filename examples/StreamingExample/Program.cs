// Streaming example: opens a stage, adds the sample streamable model, places a camera near it and runs frames,
// printing the world bounds and the GameObject tree (meshes and vertex counts) as tiles load; then moves the camera
// away and prints the tree again as the detailed tiles unload.
// Usage: dotnet run --project examples/StreamingExample [PATH_TO_TILESET_JSON | --asset NAME] [--second]
// (--asset streams an Asset Manager asset of the sample project: CloudService must be running. --second adds the model
// a second time, moved 20 m along x, once the first has loaded, then removes the first.)
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Common.Runtime;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Runtime.AssetManager;
using Unity.Mathematics;
using UnityEngine;

var second = args.Contains("--second");
args = args.Where(a => a != "--second").ToArray();
var repositoryRoot = AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("/examples/", StringComparison.Ordinal)];
Resources.Roots.Add(Path.Combine(repositoryRoot, "003_UnityCloudDataStreaming"));

Action<ModelConfigurator> configure;
if (args.Length > 1 && args[0] == "--asset")
{
    var serviceHttpClient = new ServiceHttpClient(new UnityHttpClient(), null, null);
    var repository = AssetRepositoryFactory.Create(serviceHttpClient, UnityRuntimeServiceHostResolverFactory.Create());
    var asset = await FindAssetAsync(repository, args[1]);
    Console.WriteLine($"Streaming asset {asset.Name} ({asset.Descriptor.AssetId})");
    configure = c => c.FromAsset(asset, serviceHttpClient);
}
else
{
    var path = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(repositoryRoot, "stubs/CloudService/data/files/3f2e1d0c-b4a5-4c6d-9e8f-7a6b5c4d3e2f/tileset.json");
    Console.WriteLine($"Streaming {path}");
    configure = c => c.FromUri(new Uri(path));
}

// From here on, frames run on this thread and awaited work comes back to it.
SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
var streamer = IDataStreamer.Create();
var stage = streamer.Open(DataStreamerSettingsBuilder.CreateDefaultBuilder().Build());
var camera = new GameObject("Main Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0, 5, -20);
stage.Observers.Add(StageObserverFactory.CreateCameraObserver(camera));
var first = stage.Models.Add(configure);

RunUntilLoaded();
if (second)
{
    stage.Models.Add(configure).Transform.Set(new TransformValues(new double3(20, 0, 0), Quaternion.identity, 1));
    RunUntilLoaded();
}
Console.WriteLine($"Near the camera, world bounds {stage.GetWorldBounds()}:");
PrintTree();

if (second)
{
    stage.Models.Remove(first);
    RunUntilLoaded();
    Console.WriteLine("The first model removed:");
    PrintTree();
}

camera.transform.position = new Vector3(0, 5, -5000);
// Detailed tiles unload once they have been too far for the unload delay (2 s).
PlayerLoop.RunUntil(() => false, 3);
RunUntilLoaded();
Console.WriteLine("Far from the camera:");
PrintTree();

streamer.Close();
PlayerLoop.RunFrame();

void RunUntilLoaded()
{
    for (var i = 0; i < 10; i++)
        PlayerLoop.RunFrame();
    var loaded = stage.WaitUntilLoadedAsync();
    if (!PlayerLoop.RunUntil(() => loaded.IsCompleted, 30))
        Console.WriteLine("Still loading after 30 s.");
}

void PrintTree()
{
    foreach (var root in PlayerLoop.GetRootGameObjects())
        Print(root, "  ");
}

static void Print(GameObject gameObject, string indent)
{
    if (!gameObject.activeInHierarchy)
        return;
    var mesh = gameObject.GetComponent<MeshFilter>()?.sharedMesh;
    var name = gameObject.name.Length > 60 ? "…" + gameObject.name[^40..] : gameObject.name;
    Console.WriteLine($"{indent}{name}{(mesh != null ? $" mesh: {mesh.vertexCount} vertices" : "")}");
    foreach (Transform child in gameObject.transform)
        Print(child.gameObject, indent + "  ");
}

static async Task<IAsset> FindAssetAsync(IAssetRepository repository, string name)
{
    await foreach (var project in repository.ListAssetProjectsAsync(new OrganizationId("4283551962134"), Range.All, CancellationToken.None))
    await foreach (var asset in project.QueryAssets().ExecuteAsync(CancellationToken.None))
    {
        if (asset.Name == name)
            return asset;
    }
    throw new ArgumentException($"No asset named {name}.");
}
