// Stand-in for the cloud services: identity, Asset Manager, storage and metadata endpoints over a working copy of a
// data folder (catalog.json, files/{datasetId}/…, metadata/{datasetId}.json), so runs never change the folder given.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudService;

public static class CloudServiceHost
{
    const string k_Assets = "/assets/v1";
    const string k_Asset = k_Assets + "/projects/{projectId}/assets/{assetId}/versions/{version}";
    const string k_Metadata = "/assets/metadata/v1beta2/projects/{projectId}/assets/{assetId}/versions/{version}/datasets/{datasetId}";

    public static WebApplication Build(string dataFolder, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var catalog = Catalog.Load(dataFolder);

        // This endpoint answers as the catalog's first user for every request, and no endpoint
        // here checks credentials. The Unity Cloud identity service instead requires
        // authentication and answers for the signed-in caller.
        app.MapGet("/identity/v1/users/me", () => Json(catalog.Users[0]));
        app.MapGet("/identity/v1/organizations", () => Page(catalog.Organizations));
        app.MapGet("/identity/v1/organizations/{organizationId}/members/{userId}", (string organizationId, string userId) =>
            catalog.Organizations.FirstOrDefault(o => o.Id == organizationId)?.MemberIds.Contains(userId) == true
                ? Json(catalog.Users.First(u => u.Id == userId)) : Results.NotFound());

        app.MapGet($"{k_Assets}/organizations/{{organizationId}}/projects", (string organizationId) =>
            Page(catalog.Projects.Where(p => p.OrganizationId == organizationId)));
        app.MapGet($"{k_Assets}/projects/{{projectId}}", (string projectId) =>
            catalog.Projects.FirstOrDefault(p => p.Id == projectId) is { } project ? Json(project) : Results.NotFound());
        app.MapGet($"{k_Assets}/projects/{{projectId}}/assets", (string projectId) => Page(catalog.LatestAssets(projectId).Select(catalog.WithPreview)));
        app.MapPost($"{k_Assets}/projects/{{projectId}}/assets", (string projectId, AssetCreationJson body) => Json(catalog.CreateAsset(projectId, body)));
        app.MapPost($"{k_Assets}/projects/{{projectId}}/unlink", (string projectId, UnlinkJson body) =>
        {
            foreach (var asset in catalog.Assets.Where(a => body.AssetIds.Contains(a.Id)))
                asset.ProjectIds.Remove(projectId);
            return Json(new { });
        });
        app.MapPost($"{k_Assets}/projects/{{projectId}}/assets/{{assetId}}/versions", (string projectId, string assetId, VersionJson body) =>
            catalog.FindAsset(projectId, assetId, body.ParentVersion) is { } parent ? Json(catalog.CreateVersion(parent)) : Results.NotFound());

        app.MapMethods(k_Asset, new[] { "PATCH" }, (string projectId, string assetId, string version, AssetUpdateJson body) =>
            catalog.Update(projectId, assetId, version, asset =>
            {
                asset.Name = body.Name ?? asset.Name;
                asset.Description = body.Description ?? asset.Description;
                asset.Tags = body.Tags ?? asset.Tags;
            }));
        app.MapPost(k_Asset + "/freeze", (string projectId, string assetId, string version) =>
            catalog.Update(projectId, assetId, version, asset => asset.Frozen = true));
        app.MapPost(k_Asset + "/status", (string projectId, string assetId, string version, StatusJson body) =>
            catalog.Update(projectId, assetId, version, asset => asset.Status = body.Action, whenFrozen: true));
        app.MapGet(k_Asset + "/datasets", (string projectId, string assetId, string version) =>
            catalog.FindAsset(projectId, assetId, version) is { } asset ? Page(asset.Datasets) : Results.NotFound());
        app.MapGet(k_Asset + "/files/{**path}", (string projectId, string assetId, string version, string path) =>
            catalog.FindAsset(projectId, assetId, version) is { } found && catalog.FileInfo(found, null, path) is { } info ? Json(info) : Results.NotFound());
        app.MapGet(k_Asset + "/datasets/{datasetId}/files", (string projectId, string assetId, string version, string datasetId) =>
            catalog.FindAsset(projectId, assetId, version) is { } asset && asset.Datasets.Any(d => d.Id == datasetId)
                ? Page(catalog.ListFiles(datasetId).Select(path => catalog.FileInfo(asset, datasetId, path))) : Results.NotFound());
        app.MapGet(k_Asset + "/datasets/{datasetId}/files/{**path}", (HttpRequest request, string projectId, string assetId, string version, string datasetId, string path) =>
        {
            if (catalog.FindAsset(projectId, assetId, version) is not { } found || catalog.FileInfo(found, datasetId, path) is not { } info)
                return Results.NotFound();
            if (request.Query["info"] == "true")
                return Json(info);
            if (request.Query["url"] == "true")
                return Results.Json(new { location = $"{request.Scheme}://{request.Host}/storage/v1/{datasetId}/{path}" });
            return catalog.Download(datasetId, path);
        });
        app.MapPut(k_Asset + "/datasets/{datasetId}/files/{**path}", async (HttpRequest request, string projectId, string assetId, string version, string datasetId, string path) =>
        {
            if (catalog.FindAsset(projectId, assetId, version) is not { } found || found.Datasets.All(d => d.Id != datasetId))
                return Results.NotFound();
            if (found.Frozen)
                return Results.Conflict("The asset version is frozen.");
            await catalog.WriteFileAsync(datasetId, path, request.Body);
            return Json(catalog.FileInfo(found, datasetId, path));
        });
        app.MapDelete(k_Asset + "/datasets/{datasetId}/files/{**path}", (string projectId, string assetId, string version, string datasetId, string path) =>
            catalog.FindAsset(projectId, assetId, version) is { Frozen: false } found && catalog.DeleteFile(datasetId, path) ? Json(new { }) : Results.NotFound());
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

    static IResult Json(object? value) => Results.Json(value, Catalog.JsonOptions);

    static IResult Page<T>(IEnumerable<T> items) => Json(new { results = items });
}
