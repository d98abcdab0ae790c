// Stand-in for the cloud services: the users, organizations, projects and asset versions of the data folder, held
// in memory over a working copy of its files.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudService;

public sealed class Catalog
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public List<PersonJson> Users { get; set; } = new();
    public List<OrganizationJson> Organizations { get; set; } = new();
    public List<ProjectJson> Projects { get; set; } = new();
    public List<AssetJson> Assets { get; set; } = new();

    string m_Folder = "";

    /// <summary>
    /// Copies the folder to a new temporary folder and reads its catalog.
    /// </summary>
    public static Catalog Load(string folder)
    {
        folder = Path.GetFullPath(folder);
        var copy = Directory.CreateTempSubdirectory("cloudservice-").FullName;
        CopyFolder(folder, copy);

        var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(copy, "catalog.json")), JsonOptions)!;
        catalog.m_Folder = copy;
        return catalog;
    }

    static void CopyFolder(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }

    public AssetJson? FindAsset(string projectId, string assetId, string version) =>
        Assets.FirstOrDefault(a => a.ProjectIds.Contains(projectId) && a.Id == assetId && a.Version == version);

    /// <summary>
    /// The newest version of each asset linked to the project.
    /// </summary>
    public IEnumerable<AssetJson> LatestAssets(string projectId) =>
        Assets.Where(a => a.ProjectIds.Contains(projectId)).GroupBy(a => a.Id).Select(g => g.OrderBy(a => int.Parse(a.Version)).Last());

    /// <summary>
    /// The asset with the path of its first preview image.
    /// </summary>
    public AssetJson WithPreview(AssetJson asset)
    {
        var preview = asset.Datasets.FirstOrDefault(d => d.SystemTags.Contains("Preview"));
        asset.PreviewFile = preview == null ? null : ListFiles(preview.Id).FirstOrDefault(p => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        return asset;
    }

    public AssetJson CreateAsset(string projectId, AssetCreationJson creation)
    {
        var now = DateTime.UtcNow;
        var asset = new AssetJson
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
            Name = creation.Name, Type = creation.Type, Tags = creation.Tags, ProjectIds = new() { projectId },
            Frozen = false, Status = "Draft",
            CreatedBy = Users[0].Id, Created = now, UpdatedBy = Users[0].Id, Updated = now,
            Datasets = new()
            {
                new DatasetJson { Id = Guid.NewGuid().ToString(), Name = "Source", SystemTags = new() { "Source" } },
                new DatasetJson { Id = Guid.NewGuid().ToString(), Name = "Preview", SystemTags = new() { "Preview" } },
            },
        };
        Assets.Add(asset);
        return asset;
    }

    /// <summary>
    /// A new unfrozen version after the newest one, with copies of the parent's datasets and files.
    /// </summary>
    public AssetJson CreateVersion(AssetJson parent)
    {
        var newest = Assets.Where(a => a.Id == parent.Id).Max(a => int.Parse(a.Version));
        var version = JsonSerializer.Deserialize<AssetJson>(JsonSerializer.Serialize(parent, JsonOptions), JsonOptions)!;
        version.Version = (newest + 1).ToString();
        version.Frozen = false;
        version.Status = "Draft";
        foreach (var dataset in version.Datasets)
        {
            var source = Path.Combine(m_Folder, "files", dataset.Id);
            dataset.Id = Guid.NewGuid().ToString();
            if (Directory.Exists(source))
                CopyFolder(source, Path.Combine(m_Folder, "files", dataset.Id));
        }
        Assets.Add(version);
        return version;
    }

    /// <summary>
    /// Changes an asset version; a frozen version only changes when <paramref name="whenFrozen"/> is set.
    /// </summary>
    public IResult Update(string projectId, string assetId, string version, Action<AssetJson> change, bool whenFrozen = false)
    {
        if (FindAsset(projectId, assetId, version) is not { } asset)
            return Results.NotFound();
        if (asset.Frozen && !whenFrozen)
            return Results.Conflict("The asset version is frozen.");
        change(asset);
        asset.Updated = DateTime.UtcNow;
        asset.UpdatedBy = Users[0].Id;
        return Results.Json(WithPreview(asset), JsonOptions);
    }

    /// <summary>
    /// The path and the ids of the datasets of an asset holding a file (only <paramref name="datasetId"/> when given),
    /// or null when none does.
    /// </summary>
    public object? FileInfo(AssetJson asset, string? datasetId, string path)
    {
        var ids = asset.Datasets.Where(d => (datasetId == null || d.Id == datasetId) && File.Exists(FilePath(d.Id, path))).Select(d => d.Id).ToList();
        return ids.Count == 0 ? null : new { path, datasetIds = ids };
    }

    public IEnumerable<string> ListFiles(string datasetId)
    {
        var root = Path.Combine(m_Folder, "files", datasetId);
        return Directory.Exists(root)
            ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order()
            : Enumerable.Empty<string>();
    }

    public async Task WriteFileAsync(string datasetId, string path, Stream content)
    {
        var file = FilePath(datasetId, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using var stream = File.Create(file);
        await content.CopyToAsync(stream);
    }

    public bool DeleteFile(string datasetId, string path)
    {
        var file = FilePath(datasetId, path);
        if (!File.Exists(file))
            return false;
        File.Delete(file);
        return true;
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

    /// <summary>
    /// The file's path in the working copy, or "" when the path leaves the dataset's folder.
    /// </summary>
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

public sealed class PersonJson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class OrganizationJson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> MemberIds { get; set; } = new();
}

public sealed class ProjectJson
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Collections { get; set; } = new();
}

public sealed class AssetJson
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "1";
    public List<string> ProjectIds { get; set; } = new();
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "Other";
    public List<string> Tags { get; set; } = new();
    public List<string> Collections { get; set; } = new();
    public bool Frozen { get; set; } = true;
    public string Status { get; set; } = "Published";
    public string? PreviewFile { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime Created { get; set; }
    public string UpdatedBy { get; set; } = "";
    public DateTime Updated { get; set; }
    public List<DatasetJson> Datasets { get; set; } = new();
}

public sealed class DatasetJson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> SystemTags { get; set; } = new();
}

public sealed record AssetCreationJson(string Name, string Type, List<string> Tags);
public sealed record AssetUpdateJson(string? Name, string? Description, List<string>? Tags);
public sealed record UnlinkJson(List<string> AssetIds);
public sealed record VersionJson(string ParentVersion);
public sealed record StatusJson(string Action);
