/*
 * Tests the metadata library against the stub service's dataset tagged "Streamable": listing
 * paths, combined filters with key selection, cursor paging, chunked instance-id lookups, each
 * kind of where condition, an unknown dataset, optional field names and the first-or-default
 * helper. CreateRepositoryAsync builds a repository for that dataset from the fixture's shared
 * HTTP client and host resolver, and NamesAsync drains a query into instance names in the order
 * they arrive. Because the fixture and its request log are shared by the whole collection, tests
 * that count requests note the log's length first and look only at entries added after it.
 */
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Metadata;
using Unity.Cloud.Metadata.AssetManager;

namespace Tests.Metadata;

[Collection("Engine")]
public sealed class MetadataTests(CloudServiceFixture cloud)
{
    async Task<IMetadataRepository> CreateRepositoryAsync()
    {
        var dataset = await cloud.GetDatasetAsync("Streamable");
        return new MetadataRepositoryFactory().Create(dataset, cloud.ServiceHttpClient, cloud.ServiceHostResolver);
    }

    /// <summary>
    /// Drains the whole query, across every page, before projecting names, so order is exactly the
    /// order instances were yielded.
    /// </summary>
    static async Task<List<string>> NamesAsync(MetadataQuery query) =>
        (await AsyncEnumerableExtensions.ToListAsync(query, CancellationToken.None)).Select(i => i.Name).ToList();

    [Fact]
    public async Task RepositoryForADatasetListsItsPaths()
    {
        var repository = await CreateRepositoryAsync();

        var paths = (await repository.GetAllPathsAsync()).Select(p => p.ToString());

        // Compared in sequence, so both the set of paths and their order must match.
        Assert.Equal(new[] { "Constraints.Level", "Dimensions.Height", "Identity.Category", "Identity.Name" }, paths);
    }

    [Fact]
    public async Task QueryFiltersByFieldAndAncestorAndSelectsKeys()
    {
        var repository = await CreateRepositoryAsync();

        // Both filters must hold: category Walls and a descendant of instance 1; Select limits the
        // returned properties to Identity.Name while asking for every optional field.
        var instances = await AsyncEnumerableExtensions.ToListAsync(repository.Query()
            .WhereFieldEquals(new MetadataPath("Identity", "Category"), "Walls")
            .WhereHasAncestor(new InstanceId("1"))
            .Select(new MetadataPathCollection("Identity.Name"), new OptionalData(OptionalData.Fields.Everything)),
            CancellationToken.None);

        Assert.Equal(new[] { "Wall A", "Wall D" }, instances.Select(i => i.Name));
        var wall = instances[0];
        Assert.Equal(new InstanceId("4"), wall.Id);
        Assert.Equal(new[] { new InstanceId("2"), new InstanceId("1") }, wall.AncestorIds);
        // Only Identity remains among the property keys, because the selection named just
        // Identity.Name.
        Assert.Equal(new[] { "Identity" }, wall.Properties.Keys);
        // Selected properties come back as nested objects, path segment by segment, with the
        // leaf's content under "value".
        Assert.Equal("Wall A", ((MetadataObject)((MetadataObject)wall.Properties["Identity"])["Name"])["value"].ToString());
        // Compared to six decimal places.
        Assert.Equal(8, wall.Geometry.BoundingBox.Size.x, 6);
        Assert.Equal(-0.0, wall.Geometry.BoundingBox.Center.z);
    }

    [Fact]
    public async Task PagesAreFollowedUntilNextIsNull()
    {
        // Builds the HTTP data source directly on the dataset's metadata route, resolved against
        // the stub's host, so the page size can be chosen below.
        var source = new HttpMetadataDataSource(cloud.ServiceHttpClient, new Uri(cloud.ServiceHostResolver.GetResolvedRequestUri(await MetadataPathAsync())));
        // The last argument is the page size, which appears as limit=2 in every request checked
        // below.
        var query = new MetadataQuery(source.GetMetadataAsync, InstanceId.None, int.MaxValue, 2);
        var before = cloud.HttpClient.Requests.Count;

        var names = await NamesAsync(query);

        Assert.Equal(7, names.Count);
        var requests = cloud.HttpClient.Requests.Skip(before).Select(u => u.Query).ToList();
        // Worked example: 7 instances in pages of 2 give pages of 2, 2, 2 and 1, so four requests,
        // with the cursor moving 0, 2, 4, 6; paging stops once the last response has no next
        // cursor.
        Assert.Equal(new[] { "?limit=2", "?limit=2&cursor=2", "?limit=2&cursor=4", "?limit=2&cursor=6" }, requests);
    }

    [Fact]
    public async Task InstanceIdsAreSplitIntoChunksAndKeepTheirOrder()
    {
        var repository = await CreateRepositoryAsync();
        var before = cloud.HttpClient.Requests.Count;

        // Five ids with a chunk size of 2 are sent as chunks of 2, 2 and 1, which is the three
        // requests asserted next.
        var names = await NamesAsync(repository.Query().WhereInstanceEquals(
            new[] { "7", "2", "5", "1", "3" }.Select(id => new InstanceId(id)), new QueryOptions(2, 1)));

        Assert.Equal(3, cloud.HttpClient.Requests.Count - before);
        // Names follow the order the ids were given (7, 2, 5, 1, 3), not the order of the chunks
        // or of the service.
        Assert.Equal(new[] { "Level 1", "Wall D", "Office Building", "Door B", "Level 2" }, names);
        // An empty id list with these options is rejected with ArgumentException as the query is
        // being built, before any enumeration.
        Assert.Throws<ArgumentException>(() => repository.Query().WhereInstanceEquals(Array.Empty<InstanceId>(), new QueryOptions(0, 1)));
    }

    [Fact]
    public async Task WhereConditionsOfEachKind()
    {
        var repository = await CreateRepositoryAsync();
        var category = new MetadataPath("Identity", "Category");
        var height = new MetadataPath("Dimensions", "Height");

        // Conditions chain as AND: both NotEquals must hold and the Constraints group must exist.
        Assert.Equal(new[] { "Door B", "Window C" }, await NamesAsync(repository.Query()
            .WhereFieldNotEquals(category, "Walls").WhereFieldNotEquals(category, "Levels").WhereFieldExists(new MetadataPath("Constraints"))));
        // A missing field matches NotExists; only the building has no height.
        Assert.Equal(new[] { "Office Building" }, await NamesAsync(repository.Query().WhereFieldNotExists(height)));
        // The depth argument of 1 keeps only direct children of instance 1.
        Assert.Equal(new[] { "Level 1", "Level 2" }, await NamesAsync(repository.Query().WhereHasAncestor(new InstanceId("1"), 1)));
        // An empty path is refused when the condition is added.
        Assert.Throws<ArgumentException>(() => repository.Query().WhereFieldEquals(new MetadataPath(), "x"));
    }

    [Fact]
    public async Task UnknownDatasetGivesEmptyResults()
    {
        // Swaps the dataset id segment of the route for another id, so the repository points at a
        // dataset the stub data does not hold.
        var path = (await MetadataPathAsync()).Replace("3f2e1d0c-b4a5-4c6d-9e8f-7a6b5c4d3e2f", "00000000-0000-0000-0000-000000000000");
        var repository = new MetadataRepositoryFactory().Create(cloud.ServiceHttpClient, new Uri(cloud.ServiceHostResolver.GetResolvedRequestUri(path)));

        // An unknown dataset yields no paths and no instances rather than an error.
        Assert.Empty(await repository.GetAllPathsAsync());
        Assert.Empty(await NamesAsync(repository.Query()));
    }

    [Fact]
    public void OptionalFieldNamesAreOnlyFields()
    {
        // GetFieldNames names only the flags that are set; Everything expands to five field names
        // in a fixed order.
        Assert.Equal(new[] { "Id" }, new OptionalData(OptionalData.Fields.Id).GetFieldNames());
        Assert.Equal(new[] { "Id", "Name", "AncestorIds", "HasChildren", "Geometry" }, new OptionalData(OptionalData.Fields.Everything).GetFieldNames());
    }

    [Fact]
    public async Task FirstOrDefaultDisposesTheEnumerator()
    {
        var disposed = false;
        // Local iterator whose finally block flips the flag, and that block runs only when the
        // enumerator is disposed or runs to the end.
        async IAsyncEnumerable<int> Items()
        {
            try
            {
                yield return 1;
                await Task.Yield();
                yield return 2;
            }
            finally
            {
                disposed = true;
            }
        }

        Assert.Equal(1, await Items().GetFirstOrDefaultAsync(CancellationToken.None));
        // After taking the first item the helper must dispose the enumerator; if it left it
        // suspended at the first yield, the finally would not run and this would fail.
        Assert.True(disposed);
    }

    async Task<string> MetadataPathAsync()
    {
        var d = (await cloud.GetDatasetAsync("Streamable")).Descriptor;
        // Metadata route built from the dataset's descriptor: project, asset, version and dataset
        // ids, ending in a slash so relative segments append to it.
        return $"/assets/metadata/v1beta2/projects/{d.ProjectId}/assets/{d.AssetId}/versions/{d.AssetVersion}/datasets/{d.DatasetId}/";
    }
}
