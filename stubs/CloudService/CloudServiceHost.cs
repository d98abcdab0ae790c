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
