// Stand-in for the Cloud SDK's Assets library: the repository and its entities, working over HTTP against the
// Asset Manager service (stubs/CloudService).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.Assets
{
    /// <summary>
    /// Maps the Asset Manager entities onto HTTP calls made through AssetsClient, which resolves
    /// each path under the assets base path with the service host resolver. Each answer is read
    /// into one of the JSON classes at the end and wrapped in a project, collection, asset, dataset
    /// or file object that keeps the same client. The descriptors built along the way
    /// (organization, project, asset with its version, dataset, file path) supply the Path values
    /// that form the child objects' request paths. Most listings read a single response and apply
    /// the requested Range in memory through Slice; the asset query instead filters each project's
    /// list in memory. Update, freeze and status calls replace the asset's cached JSON with the
    /// server's answer, so properties read afterwards reflect it.
    /// </summary>
    public interface IAssetRepository
    {
        IAsyncEnumerable<IAssetProject> ListAssetProjectsAsync(OrganizationId organizationId, Range range, CancellationToken cancellationToken);
        AssetQueryBuilder QueryAssets(IEnumerable<ProjectDescriptor> projects);
    }

    public interface IAssetProject
    {
        ProjectDescriptor Descriptor { get; }
        string Name { get; }
        AssetQueryBuilder QueryAssets();
        IAsyncEnumerable<IAssetCollection> ListCollectionsAsync(Range range, CancellationToken cancellationToken);
        Task<IAsset> CreateAssetAsync(AssetCreation assetCreation, CancellationToken cancellationToken);
        Task UnlinkAssetsAsync(IEnumerable<IAsset> assets, CancellationToken cancellationToken);
    }

    public interface IAssetCollection
    {
        CollectionDescriptor Descriptor { get; }
        string Name { get; }
    }

    public interface IAsset
    {
        AssetDescriptor Descriptor { get; }
        string Name { get; }
        AssetType Type { get; }
        IEnumerable<string> Tags { get; }
        bool IsFrozen { get; }
        AuthoringInfo AuthoringInfo { get; }
        /// <summary>
        /// The path of the preview file, or null when the asset has none.
        /// </summary>
        string PreviewFile { get; }
        IAsyncEnumerable<IDataset> ListDatasetsAsync(Range range, CancellationToken cancellationToken);
        Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken);
        Task<IDataset> GetSourceDatasetAsync(CancellationToken cancellationToken = default);
        Task<IDataset> GetPreviewDatasetAsync(CancellationToken cancellationToken = default);
        IAsyncEnumerable<IAssetProject> GetLinkedProjectsAsync(CancellationToken cancellationToken);
        Task<IAsset> CreateUnfrozenVersionAsync(CancellationToken cancellationToken);
        Task UpdateAsync(AssetUpdate assetUpdate, CancellationToken cancellationToken);
        Task FreezeAsync(string changeLog, CancellationToken cancellationToken);
        Task UpdateStatusAsync(AssetStatusAction statusAction, CancellationToken cancellationToken);
        Task<Uri> GetPreviewUrlAsync(CancellationToken cancellationToken = default);
    }

    public interface IDataset
    {
        DatasetDescriptor Descriptor { get; }
        string Name { get; }
        IEnumerable<string> SystemTags { get; }
        IAsyncEnumerable<IFile> ListFilesAsync(Range range, CancellationToken cancellationToken = default);
        Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken);
        Uri GetFileUrl(string filePath);
        Task RemoveFileAsync(string filePath, CancellationToken cancellationToken);
        Task<IFile> UploadFileAsync(FileCreation fileCreation, Stream sourceStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken);
    }

    public interface IFile
    {
        FileDescriptor Descriptor { get; }
        IAsyncEnumerable<IDataset> GetLinkedDatasetsAsync(Range range, CancellationToken cancellationToken);
        Task<Uri> GetDownloadUrlAsync(CancellationToken cancellationToken = default);
        Task DownloadAsync(Stream targetStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken);
    }

    public static class AssetRepositoryFactory
    {
        public static IAssetRepository Create(IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            return new AssetRepository(new AssetsClient(serviceHttpClient, serviceHostResolver));
        }
    }

    /// <summary>
    /// Builds a query over the latest versions of the assets of one or more projects.
    /// </summary>
    public class AssetQueryBuilder
    {
        readonly AssetsClient m_Client;
        readonly ProjectDescriptor[] m_Projects;
        AssetSearchFilter m_Filter;

        internal AssetQueryBuilder(AssetsClient client, IEnumerable<ProjectDescriptor> projects)
        {
            m_Client = client;
            m_Projects = projects.ToArray();
        }

        public AssetQueryBuilder SelectWhereMatchesFilter(AssetSearchFilter filter)
        {
            m_Filter = filter;
            return this;
        }

        public async IAsyncEnumerable<IAsset> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var project in m_Projects)
            {
                var page = await m_Client.GetAsync<Page<AssetJson>>($"projects/{project.ProjectId}/assets", cancellationToken);
                foreach (var json in page.Results.Where(a => m_Filter == null || m_Filter.Matches(a)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new Asset(m_Client, project, json);
                }
            }
        }
    }

    sealed class AssetRepository : IAssetRepository
    {
        readonly AssetsClient m_Client;

        public AssetRepository(AssetsClient client)
        {
            m_Client = client;
        }

        public async IAsyncEnumerable<IAssetProject> ListAssetProjectsAsync(OrganizationId organizationId, Range range, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var page = await m_Client.GetAsync<Page<ProjectJson>>($"organizations/{organizationId}/projects", cancellationToken);
            foreach (var json in AssetsClient.Slice(page.Results, range))
            {
                yield return new AssetProject(m_Client, new ProjectDescriptor(organizationId, new ProjectId(json.Id)), json);
            }
        }

        public AssetQueryBuilder QueryAssets(IEnumerable<ProjectDescriptor> projects) => new AssetQueryBuilder(m_Client, projects);
    }

    sealed class AssetProject : IAssetProject
    {
        readonly AssetsClient m_Client;
        readonly ProjectJson m_Json;

        public ProjectDescriptor Descriptor { get; }
        public string Name => m_Json.Name;

        public AssetProject(AssetsClient client, ProjectDescriptor descriptor, ProjectJson json)
        {
            m_Client = client;
            m_Json = json;
            Descriptor = descriptor;
        }

        public AssetQueryBuilder QueryAssets() => new AssetQueryBuilder(m_Client, new[] { Descriptor });

        public async IAsyncEnumerable<IAssetCollection> ListCollectionsAsync(Range range, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var project = await m_Client.GetAsync<ProjectJson>($"projects/{Descriptor.ProjectId}", cancellationToken);
            foreach (var name in AssetsClient.Slice(project.Collections, range))
            {
                yield return new AssetCollection(new CollectionDescriptor(Descriptor, name));
            }
        }

        public async Task<IAsset> CreateAssetAsync(AssetCreation assetCreation, CancellationToken cancellationToken)
        {
            var body = new { assetCreation.Name, Type = assetCreation.Type.ToString(), Tags = assetCreation.Tags ?? new List<string>() };
            var json = await m_Client.SendAsync<AssetJson>(HttpMethod.Post, $"projects/{Descriptor.ProjectId}/assets", body, cancellationToken);
            return new Asset(m_Client, Descriptor, json);
        }

        public async Task UnlinkAssetsAsync(IEnumerable<IAsset> assets, CancellationToken cancellationToken)
        {
            var body = new { AssetIds = assets.Select(a => a.Descriptor.AssetId.ToString()).ToList() };
            await m_Client.SendAsync<object>(HttpMethod.Post, $"projects/{Descriptor.ProjectId}/unlink", body, cancellationToken);
        }
    }

    sealed class AssetCollection : IAssetCollection
    {
        public CollectionDescriptor Descriptor { get; }
        public string Name => Descriptor.Path;

        public AssetCollection(CollectionDescriptor descriptor)
        {
            Descriptor = descriptor;
        }
    }

    sealed class Asset : IAsset
    {
        readonly AssetsClient m_Client;
        AssetJson m_Json;

        public AssetDescriptor Descriptor { get; }
        public string Name => m_Json.Name;
        public AssetType Type => Enum.TryParse<AssetType>(m_Json.Type, out var type) ? type : AssetType.Other;
        public IEnumerable<string> Tags => m_Json.Tags;
        public bool IsFrozen => m_Json.Frozen;
        public AuthoringInfo AuthoringInfo => new AuthoringInfo(new UserId(m_Json.CreatedBy), m_Json.Created, new UserId(m_Json.UpdatedBy), m_Json.Updated);
        public string PreviewFile => m_Json.PreviewFile;

        public Asset(AssetsClient client, ProjectDescriptor project, AssetJson json)
        {
            m_Client = client;
            m_Json = json;
            Descriptor = new AssetDescriptor(project, new AssetId(json.Id), new AssetVersion(json.Version));
        }

        public async IAsyncEnumerable<IDataset> ListDatasetsAsync(Range range, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var page = await m_Client.GetAsync<Page<DatasetJson>>($"{Descriptor.Path}/datasets", cancellationToken);
            foreach (var json in AssetsClient.Slice(page.Results, range))
            {
                yield return new Dataset(m_Client, Descriptor, json);
            }
        }

        /// <summary>
        /// The file at this path in any dataset of the asset; throws <see cref="NotFoundException"/> when none has it.
        /// </summary>
        public async Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken)
        {
            var json = await m_Client.GetAsync<FileJson>($"{Descriptor.Path}/files/{filePath}?info=true", cancellationToken);
            return new AssetFile(m_Client, new DatasetDescriptor(Descriptor, new DatasetId(json.DatasetIds[0])), json);
        }

        public Task<IDataset> GetSourceDatasetAsync(CancellationToken cancellationToken = default) => GetDatasetAsync("Source", cancellationToken);

        public Task<IDataset> GetPreviewDatasetAsync(CancellationToken cancellationToken = default) => GetDatasetAsync("Preview", cancellationToken);

        async Task<IDataset> GetDatasetAsync(string systemTag, CancellationToken cancellationToken)
        {
            await foreach (var dataset in ListDatasetsAsync(Range.All, cancellationToken))
            {
                if (dataset.SystemTags.Contains(systemTag))
                    return dataset;
            }

            throw new NotFoundException($"The asset {Name} has no {systemTag} dataset.");
        }

        public async IAsyncEnumerable<IAssetProject> GetLinkedProjectsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var projectId in m_Json.ProjectIds)
            {
                var json = await m_Client.GetAsync<ProjectJson>($"projects/{projectId}", cancellationToken);
                yield return new AssetProject(m_Client, new ProjectDescriptor(Descriptor.OrganizationId, new ProjectId(json.Id)), json);
            }
        }

        public async Task<IAsset> CreateUnfrozenVersionAsync(CancellationToken cancellationToken)
        {
            var json = await m_Client.SendAsync<AssetJson>(HttpMethod.Post, $"projects/{Descriptor.ProjectId}/assets/{Descriptor.AssetId}/versions", new { ParentVersion = m_Json.Version }, cancellationToken);
            return new Asset(m_Client, Descriptor.ProjectDescriptor, json);
        }

        public async Task UpdateAsync(AssetUpdate assetUpdate, CancellationToken cancellationToken)
        {
            m_Json = await m_Client.SendAsync<AssetJson>(new HttpMethod("PATCH"), Descriptor.Path, new { assetUpdate.Name, assetUpdate.Description, assetUpdate.Tags }, cancellationToken);
        }

        public async Task FreezeAsync(string changeLog, CancellationToken cancellationToken)
        {
            m_Json = await m_Client.SendAsync<AssetJson>(HttpMethod.Post, $"{Descriptor.Path}/freeze", new { ChangeLog = changeLog }, cancellationToken);
        }

        public async Task UpdateStatusAsync(AssetStatusAction statusAction, CancellationToken cancellationToken)
        {
            m_Json = await m_Client.SendAsync<AssetJson>(HttpMethod.Post, $"{Descriptor.Path}/status", new { Action = statusAction.ToString() }, cancellationToken);
        }

        /// <summary>
        /// The download location of the preview file, or null when the asset has none.
        /// </summary>
        public async Task<Uri> GetPreviewUrlAsync(CancellationToken cancellationToken = default)
        {
            if (m_Json.PreviewFile == null)
                return null;
            var dataset = await GetPreviewDatasetAsync(cancellationToken);
            var file = await dataset.GetFileAsync(m_Json.PreviewFile, cancellationToken);
            return await file.GetDownloadUrlAsync(cancellationToken);
        }
    }

    sealed class Dataset : IDataset
    {
        readonly AssetsClient m_Client;

        public DatasetDescriptor Descriptor { get; }
        public string Name { get; }
        public IEnumerable<string> SystemTags { get; }

        public Dataset(AssetsClient client, AssetDescriptor asset, DatasetJson json)
        {
            m_Client = client;
            Descriptor = new DatasetDescriptor(asset, new DatasetId(json.Id));
            Name = json.Name;
            SystemTags = json.SystemTags ?? new List<string>();
        }

        public async IAsyncEnumerable<IFile> ListFilesAsync(Range range, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var page = await m_Client.GetAsync<Page<FileJson>>($"{Descriptor.Path}/files", cancellationToken);
            foreach (var json in AssetsClient.Slice(page.Results, range))
            {
                yield return new AssetFile(m_Client, Descriptor, json);
            }
        }

        /// <summary>
        /// Throws <see cref="NotFoundException"/> when the dataset has no such file.
        /// </summary>
        public async Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken)
        {
            var json = await m_Client.GetAsync<FileJson>($"{Descriptor.Path}/files/{filePath}?info=true", cancellationToken);
            return new AssetFile(m_Client, Descriptor, json);
        }

        /// <summary>
        /// The library link of a file; fetching it with url=true answers the file's download location.
        /// </summary>
        public Uri GetFileUrl(string filePath) => new Uri(m_Client.GetUri($"{Descriptor.Path}/files/{filePath}"));

        public async Task RemoveFileAsync(string filePath, CancellationToken cancellationToken)
        {
            await m_Client.SendAsync<object>(HttpMethod.Delete, $"{Descriptor.Path}/files/{filePath}", null, cancellationToken);
        }

        public async Task<IFile> UploadFileAsync(FileCreation fileCreation, Stream sourceStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
        {
            var json = await m_Client.SendAsync<FileJson>(HttpMethod.Put, $"{Descriptor.Path}/files/{fileCreation.Path}", new StreamContent(sourceStream), cancellationToken);
            // Progress is reported only once, as complete, after the upload has finished; the SDK
            // reports upload progress as the bytes are sent.
            progress?.Report(new HttpProgress(1, null));
            return new AssetFile(m_Client, Descriptor, json);
        }
    }

    sealed class AssetFile : IFile
    {
        readonly AssetsClient m_Client;
        readonly FileJson m_Json;

        public FileDescriptor Descriptor { get; }

        public AssetFile(AssetsClient client, DatasetDescriptor dataset, FileJson json)
        {
            m_Client = client;
            m_Json = json;
            Descriptor = new FileDescriptor(dataset, json.Path);
        }

        /// <summary>
        /// The datasets of the asset that hold this file.
        /// </summary>
        public async IAsyncEnumerable<IDataset> GetLinkedDatasetsAsync(Range range, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var asset = Descriptor.DatasetDescriptor.AssetDescriptor;
            var page = await m_Client.GetAsync<Page<DatasetJson>>($"{asset.Path}/datasets", cancellationToken);
            var linked = page.Results.Where(d => m_Json.DatasetIds.Contains(d.Id)).ToList();
            foreach (var json in AssetsClient.Slice(linked, range))
            {
                yield return new Dataset(m_Client, asset, json);
            }
        }

        public async Task<Uri> GetDownloadUrlAsync(CancellationToken cancellationToken = default)
        {
            var redirect = await m_Client.GetAsync<LocationJson>($"{Descriptor.DatasetDescriptor.Path}/files/{Descriptor.Path}?url=true", cancellationToken);
            return new Uri(redirect.Location);
        }

        public async Task DownloadAsync(Stream targetStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, await GetDownloadUrlAsync(cancellationToken));
            using var response = await m_Client.HttpClient.SendAsync(request, default, HttpCompletionOption.ResponseContentRead, progress, cancellationToken);
            await ServiceException.ThrowIfFailedAsync(response);
            await response.Content.CopyToAsync(targetStream);
        }
    }

    /// <summary>
    /// Sends the Asset Manager requests, relative to the service's assets path.
    /// </summary>
    sealed class AssetsClient
    {
        const string k_BasePath = "/assets/v1/";

        readonly IServiceHostResolver m_ServiceHostResolver;

        public IServiceHttpClient HttpClient { get; }

        public AssetsClient(IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            HttpClient = serviceHttpClient;
            m_ServiceHostResolver = serviceHostResolver;
        }

        public string GetUri(string path) => m_ServiceHostResolver.GetResolvedRequestUri(k_BasePath + path);

        public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        {
            return HttpClient.GetJsonAsync<T>(GetUri(path), cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Sends a body (JSON, or the given content) and reads the JSON answer.
        /// </summary>
        public Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, GetUri(path))
            {
                Content = body as HttpContent ?? (body == null ? null : HttpClientExtensions.ToJsonContent(body))
            };
            return HttpClientExtensions.SendJsonAsync<T>(HttpClient, request, default, cancellationToken);
        }

        public static IEnumerable<T> Slice<T>(List<T> items, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(items.Count);
            return items.Skip(offset).Take(length);
        }
    }

    class Page<T>
    {
        public List<T> Results { get; set; } = new List<T>();
    }

    class ProjectJson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> Collections { get; set; } = new List<string>();
    }

    class AssetJson
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public List<string> Collections { get; set; } = new List<string>();
        public List<string> ProjectIds { get; set; } = new List<string>();
        public bool Frozen { get; set; }
        public string PreviewFile { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime Updated { get; set; }
    }

    class DatasetJson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> SystemTags { get; set; }
    }

    class FileJson
    {
        public string Path { get; set; }
        public List<string> DatasetIds { get; set; } = new List<string>();
    }

    class LocationJson
    {
        public string Location { get; set; }
    }
}
