// Stand-in for the Cloud SDK's Assets library: the repository and its entities, working over HTTP against the
// Asset Manager service (stubs/CloudService).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;

namespace Unity.Cloud.Assets
{
    public interface IAssetRepository
    {
        IAsyncEnumerable<IAssetProject> ListAssetProjectsAsync(OrganizationId organizationId, Range range, CancellationToken cancellationToken);
    }

    public interface IAssetProject
    {
        ProjectDescriptor Descriptor { get; }
        string Name { get; }
        AssetQueryBuilder QueryAssets();
    }

    public interface IAsset
    {
        AssetDescriptor Descriptor { get; }
        string Name { get; }
        IAsyncEnumerable<IDataset> ListDatasetsAsync(Range range, CancellationToken cancellationToken);
        Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken);
    }

    public interface IDataset
    {
        DatasetDescriptor Descriptor { get; }
        string Name { get; }
        IEnumerable<string> SystemTags { get; }
        Task<IFile> GetFileAsync(string filePath, CancellationToken cancellationToken);
        Uri GetFileUrl(string filePath);
    }

    public interface IFile
    {
        FileDescriptor Descriptor { get; }
        IAsyncEnumerable<IDataset> GetLinkedDatasetsAsync(Range range, CancellationToken cancellationToken);
    }

    public static class AssetRepositoryFactory
    {
        public static IAssetRepository Create(IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            return new AssetRepository(new AssetsClient(serviceHttpClient, serviceHostResolver));
        }
    }

    /// <summary>
    /// Builds a query over the assets of one or more projects.
    /// </summary>
    public class AssetQueryBuilder
    {
        readonly AssetsClient m_Client;
        readonly ProjectDescriptor[] m_Projects;

        internal AssetQueryBuilder(AssetsClient client, IEnumerable<ProjectDescriptor> projects)
        {
            m_Client = client;
            m_Projects = projects.ToArray();
        }

        public async IAsyncEnumerable<IAsset> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var project in m_Projects)
            {
                var page = await m_Client.GetAsync<Page<AssetJson>>($"projects/{project.ProjectId}/assets", cancellationToken);
                foreach (var json in page.Results)
                {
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
    }

    sealed class AssetProject : IAssetProject
    {
        readonly AssetsClient m_Client;

        public ProjectDescriptor Descriptor { get; }
        public string Name { get; }

        public AssetProject(AssetsClient client, ProjectDescriptor descriptor, ProjectJson json)
        {
            m_Client = client;
            Descriptor = descriptor;
            Name = json.Name;
        }

        public AssetQueryBuilder QueryAssets() => new AssetQueryBuilder(m_Client, new[] { Descriptor });
    }

    sealed class Asset : IAsset
    {
        readonly AssetsClient m_Client;

        public AssetDescriptor Descriptor { get; }
        public string Name { get; }

        public Asset(AssetsClient client, ProjectDescriptor project, AssetJson json)
        {
            m_Client = client;
            Descriptor = new AssetDescriptor(project, new AssetId(json.Id), new AssetVersion(json.Version));
            Name = json.Name;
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
    }

    /// <summary>
    /// Sends the Asset Manager requests, relative to the service's assets path.
    /// </summary>
    sealed class AssetsClient
    {
        const string k_BasePath = "/assets/v1/";

        readonly IServiceHttpClient m_ServiceHttpClient;
        readonly IServiceHostResolver m_ServiceHostResolver;

        public AssetsClient(IServiceHttpClient serviceHttpClient, IServiceHostResolver serviceHostResolver)
        {
            m_ServiceHttpClient = serviceHttpClient;
            m_ServiceHostResolver = serviceHostResolver;
        }

        public string GetUri(string path) => m_ServiceHostResolver.GetResolvedRequestUri(k_BasePath + path);

        public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        {
            return m_ServiceHttpClient.GetJsonAsync<T>(GetUri(path), cancellationToken: cancellationToken);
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
    }

    class AssetJson
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
    }

    class FileJson
    {
        public string Path { get; set; }
        public List<string> DatasetIds { get; set; } = new List<string>();
    }

    class DatasetJson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> SystemTags { get; set; }
    }
}
