// Metadata example: finds the streamable dataset of the sample project through the Asset Manager, creates its
// metadata repository, prints every path, then runs one query and prints the instances it returns.
// Usage: dotnet run --project examples/MetadataExample [ORGANIZATION_ID [DATASET_ID]]
// (CloudService must be running; a DATASET_ID replaces the dataset's id, e.g. to see an unknown dataset.)
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Common.Runtime;
using Unity.Cloud.Metadata;
using Unity.Cloud.Metadata.AssetManager;

var organizationId = new OrganizationId(args.Length > 0 ? args[0] : "4283551962134");
var serviceHttpClient = new ServiceHttpClient(new UnityHttpClient(), null, null);
var serviceHostResolver = UnityRuntimeServiceHostResolverFactory.Create();
var assetRepository = AssetRepositoryFactory.Create(serviceHttpClient, serviceHostResolver);

// The loops run to the end even after a match, and the null check keeps the first dataset met in
// listing order (project, then asset, then dataset), so later streamable datasets are passed over.
IDataset dataset = null;
await foreach (var project in assetRepository.ListAssetProjectsAsync(organizationId, Range.All, CancellationToken.None))
{
    await foreach (var asset in project.QueryAssets().ExecuteAsync(CancellationToken.None))
    {
        await foreach (var each in asset.ListDatasetsAsync(Range.All, CancellationToken.None))
        {
            // Enumerable.Contains on strings uses the default ordinal, case-sensitive comparison,
            // so only a tag spelled exactly "Streamable" selects a dataset.
            if (dataset == null && each.SystemTags.Contains("Streamable"))
                dataset = each;
        }
    }
}
// With no match the top-level program ends here, before any repository is made, and exits
// normally.
if (dataset == null)
{
    Console.WriteLine("No streamable dataset found.");
    return;
}
// A second argument wraps the found dataset so that its descriptor keeps the same asset but
// carries the given dataset id. Every request made through that descriptor then names the new id.
if (args.Length > 1)
    dataset = new OtherDataset(new DatasetDescriptor(dataset.Descriptor.AssetDescriptor, new DatasetId(args[1])), dataset);
Console.WriteLine($"Dataset: {dataset.Name} ({dataset.Descriptor.DatasetId})");

// The repository is built from the dataset, which may be the wrapper. It shares the HTTP client
// and host resolver used for the asset search.
var repository = new MetadataRepositoryFactory().Create(dataset, serviceHttpClient, serviceHostResolver);

Console.WriteLine("Paths:");
foreach (var path in await repository.GetAllPathsAsync())
    Console.WriteLine($"  {path}");

Console.WriteLine("Walls under instance 1 (Identity.Name, Dimensions.Height):");
// The query combines two filters: Identity.Category must equal "Walls", and instance "1" must be
// among the ancestors. The two selected paths decide which properties are printed, and
// OptionalData asks for the remaining instance fields, including the geometry read below.
var query = repository.Query()
    .WhereFieldEquals(new MetadataPath("Identity", "Category"), "Walls")
    .WhereHasAncestor(new InstanceId("1"))
    .Select(new MetadataPathCollection("Identity.Name", "Dimensions.Height"), new OptionalData(OptionalData.Fields.Everything));
// The count is kept by hand because the query is only enumerated, so its size is not known before
// the loop ends.
var count = 0;
await foreach (var instance in query)
{
    count++;
    Console.WriteLine($"  {instance.Name} [{instance.Id}] ancestors: {string.Join(", ", instance.AncestorIds)}");
    Print(instance.Properties, "    ");
    var geometry = instance.Geometry;
    Console.WriteLine($"    geometry: {geometry.BoundingBox}");
}
Console.WriteLine($"{count} instance(s).");

// Walks a metadata object depth-first and prints one line per key. A nested object prints its key
// with a colon and its children two spaces further in. Any other value prints through its
// ToString. For example, {Identity: {Name: Wall A}} at indent "    " gives "    Identity:" and
// then "      Name: Wall A".
static void Print(MetadataObject metadata, string indent)
{
    foreach (var (key, value) in metadata)
    {
        if (value is MetadataObject child)
        {
            Console.WriteLine($"{indent}{key}:");
            Print(child, indent + "  ");
        }
        else
        {
            Console.WriteLine($"{indent}{key}: {value}");
        }
    }
}

/// <summary>
/// The dataset under another id.
/// </summary>
sealed class OtherDataset(DatasetDescriptor descriptor, IDataset dataset) : IDataset
{
    /// <summary>
    /// Only the descriptor differs from the wrapped dataset. Name, tags, file URLs, listing,
    /// download, upload and removal all still go to the wrapped dataset under its own id.
    /// </summary>
    public DatasetDescriptor Descriptor { get; } = descriptor;
    public string Name => dataset.Name;
    public IEnumerable<string> SystemTags => dataset.SystemTags;
    public Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken) => dataset.GetFileAsync(filePath, cancellationToken);
    public Uri GetFileUrl(string filePath) => dataset.GetFileUrl(filePath);
    public IAsyncEnumerable<IFile> ListFilesAsync(Range range, CancellationToken cancellationToken) => dataset.ListFilesAsync(range, cancellationToken);
    public Task RemoveFileAsync(string filePath, CancellationToken cancellationToken) => dataset.RemoveFileAsync(filePath, cancellationToken);
    public Task<IFile> UploadFileAsync(FileCreation fileCreation, Stream sourceStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken) =>
        dataset.UploadFileAsync(fileCreation, sourceStream, progress, cancellationToken);
}
