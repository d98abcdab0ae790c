// Stand-in for the cloud services: the Asset Manager and metadata endpoints over a data folder
// (catalog.json, files/{datasetId}/…, metadata/{datasetId}.json).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudService;

public static class CloudServiceHost
{
    const string k_Assets = "/assets/v1";
    const string k_Metadata = "/assets/metadata/v1beta2/projects/{projectId}/assets/{assetId}/versions/{version}/datasets/{datasetId}";

    public static WebApplication Build(string dataFolder, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var catalog = Catalog.Load(Path.GetFullPath(dataFolder));

        app.MapGet($"{k_Assets}/organizations/{{organizationId}}/projects", (string organizationId) =>
            Page(catalog.Projects.Where(p => p.OrganizationId == organizationId)));
        app.MapGet($"{k_Assets}/projects/{{projectId}}/assets", (string projectId) =>
            Page(catalog.Assets.Where(a => a.ProjectId == projectId)));
        app.MapGet($"{k_Assets}/projects/{{projectId}}/assets/{{assetId}}/versions/{{version}}/datasets", (string projectId, string assetId, string version) =>
            catalog.FindAsset(projectId, assetId, version) is { } asset ? Page(asset.Datasets) : Results.NotFound());

        const string asset = k_Assets + "/projects/{projectId}/assets/{assetId}/versions/{version}";
        app.MapGet(asset + "/files/{**path}", (string projectId, string assetId, string version, string path) =>
            catalog.FindAsset(projectId, assetId, version) is { } found && catalog.FileInfo(found, null, path) is { } info ? Results.Json(info, Catalog.JsonOptions) : Results.NotFound());
        app.MapGet(asset + "/datasets/{datasetId}/files/{**path}", (HttpRequest request, string projectId, string assetId, string version, string datasetId, string path) =>
        {
            if (catalog.FindAsset(projectId, assetId, version) is not { } found || catalog.FileInfo(found, datasetId, path) is not { } info)
                return Results.NotFound();
            if (request.Query["info"] == "true")
                return Results.Json(info, Catalog.JsonOptions);
            if (request.Query["url"] == "true")
                return Results.Json(new { location = $"{request.Scheme}://{request.Host}/storage/v1/{datasetId}/{path}" });
            return catalog.Download(datasetId, path);
        });
        app.MapGet("/storage/v1/{datasetId}/{**path}", (string datasetId, string path) => catalog.Download(datasetId, path));

        app.MapGet(k_Metadata + "/keys", (string projectId, string assetId, string version, string datasetId) =>
            catalog.LoadMetadata(projectId, assetId, version, datasetId) is { } instances
                ? Results.Json(new { keys = MetadataQuery.Keys(instances) })
                : Results.NotFound());
        app.MapPost(k_Metadata, async (HttpRequest request, string projectId, string assetId, string version, string datasetId, int limit, string? cursor) =>
        {
            if (catalog.LoadMetadata(projectId, assetId, version, datasetId) is not { } instances)
                return Results.NotFound();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            return Results.Text(MetadataQuery.Run(instances, body, limit, cursor).ToJsonString(), "application/json");
        });
        return app;
    }

    static IResult Page<T>(IEnumerable<T> items) => Results.Json(new { results = items }, Catalog.JsonOptions);
}

/// <summary>
/// The organizations, projects and assets of the data folder.
/// </summary>
public sealed class Catalog
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public List<OrganizationJson> Organizations { get; set; } = new();
    public List<ProjectJson> Projects { get; set; } = new();
    public List<AssetJson> Assets { get; set; } = new();

    string m_Folder = "";

    public static Catalog Load(string folder)
    {
        var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(folder, "catalog.json")), JsonOptions)!;
        catalog.m_Folder = folder;
        return catalog;
    }

    public AssetJson? FindAsset(string projectId, string assetId, string version) =>
        Assets.FirstOrDefault(a => a.ProjectId == projectId && a.Id == assetId && a.Version == version);

    /// <summary>
    /// The path and the ids of the datasets of an asset holding a file (only <paramref name="datasetId"/> when given),
    /// or null when none does.
    /// </summary>
    public object? FileInfo(AssetJson asset, string? datasetId, string path)
    {
        var ids = asset.Datasets.Where(d => (datasetId == null || d.Id == datasetId) && File.Exists(FilePath(d.Id, path))).Select(d => d.Id).ToList();
        return ids.Count == 0 ? null : new { path, datasetIds = ids };
    }

    /// <summary>
    /// A file of a dataset with its content type; byte ranges are answered 206.
    /// </summary>
    public IResult Download(string datasetId, string path)
    {
        var file = FilePath(datasetId, path);
        if (!File.Exists(file))
            return Results.NotFound();
        var contentType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".glb" => "model/gltf-binary",
            ".gltf" => "model/gltf+json",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };
        return Results.File(file, contentType, enableRangeProcessing: true);
    }

    string FilePath(string datasetId, string path)
    {
        var root = Path.GetFullPath(Path.Combine(m_Folder, "files", datasetId));
        var file = Path.GetFullPath(Path.Combine(root, path));
        return file.StartsWith(root + Path.DirectorySeparatorChar) ? file : "";
    }

    /// <summary>
    /// The metadata instances of a dataset, or null when the dataset is unknown.
    /// </summary>
    public JsonArray? LoadMetadata(string projectId, string assetId, string version, string datasetId)
    {
        if (FindAsset(projectId, assetId, version)?.Datasets.Any(d => d.Id == datasetId) != true)
            return null;
        var path = Path.Combine(m_Folder, "metadata", datasetId + ".json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonArray : new JsonArray();
    }
}

public sealed class OrganizationJson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class ProjectJson
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class AssetJson
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "1";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<DatasetJson> Datasets { get; set; } = new();
}

public sealed class DatasetJson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> SystemTags { get; set; } = new();
}
