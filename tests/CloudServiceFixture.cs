/*
 * Starts the stub CloudService in process over the repository's sample data folder, on a loopback
 * port the OS picks, and wires the SDK's asset repository, HTTP client and host resolver to it.
 * The bound address is put in the resolver factory's services URL variable before the resolver is
 * created. Every request passes through RecordingHttpClient, which logs its URI before forwarding.
 * Tests count calls by reading the log's length before an action and skipping that many entries.
 * FindAssetAsync and GetDatasetAsync search each project of the one organization, and each asset
 * in it, for the first match, and throw if none is found.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Common.Runtime;

namespace Tests;

/// <summary>
/// CloudService over the sample data folder, in-process on a free loopback port; the host resolver points at it.
/// </summary>
public sealed class CloudServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// The organization whose projects all lookups enumerate; tests also compare the program's
    /// stored organization selection against it.
    /// </summary>
    public const string OrganizationId = "4283551962134";
    WebApplication m_App = null!;

    public string Url { get; private set; } = "";
    public RecordingHttpClient HttpClient { get; } = new();
    public IServiceHttpClient ServiceHttpClient { get; private set; } = null!;
    public IServiceHostResolver ServiceHostResolver { get; private set; } = null!;
    public IAssetRepository AssetRepository { get; private set; } = null!;

    public static string RepositoryRoot
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the build output directory until a folder holding the solution file is
            // found; with none on the way up, Parent ends as null and the loop throws.
            while (!File.Exists(Path.Combine(folder.FullName, "UnityCloudCSE.slnx")))
                folder = folder.Parent!;
            return folder.FullName;
        }
    }

    public async Task InitializeAsync()
    {
        // Port 0 lets the server take any free port, so the real address is read back from the
        // server's address feature once the host has started.
        m_App = CloudService.CloudServiceHost.Build(Path.Combine(RepositoryRoot, "stubs/CloudService/data"), "http://127.0.0.1:0");
        await m_App.StartAsync();
        Url = m_App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // Set before the resolver is created below, so the resolver is built while the variable
        // holds this run's address.
        Environment.SetEnvironmentVariable(UnityRuntimeServiceHostResolverFactory.ServicesUrlVariable, Url);
        ServiceHostResolver = UnityRuntimeServiceHostResolverFactory.Create();
        ServiceHttpClient = new ServiceHttpClient(HttpClient, null, null);
        AssetRepository = AssetRepositoryFactory.Create(ServiceHttpClient, ServiceHostResolver);
    }

    async IAsyncEnumerable<IAsset> AssetsAsync()
    {
        // Lazy nested enumeration over projects, then assets; a caller that returns early disposes
        // it, so no further pages are requested.
        await foreach (var project in AssetRepository.ListAssetProjectsAsync(new OrganizationId(OrganizationId), Range.All, default))
        await foreach (var asset in project.QueryAssets().ExecuteAsync(default))
            yield return asset;
    }

    public async Task<IAsset> FindAssetAsync(string name)
    {
        await foreach (var asset in AssetsAsync())
        {
            if (asset.Name == name)
                return asset;
        }
        // The message is only the name that was searched for.
        throw new InvalidOperationException(name);
    }

    public async Task<IDataset> GetDatasetAsync(string systemTag)
    {
        await foreach (var asset in AssetsAsync())
        await foreach (var dataset in asset.ListDatasetsAsync(Range.All, default))
        {
            // The first dataset in project, asset and listing order that carries the tag wins.
            if (dataset.SystemTags.Contains(systemTag))
                return dataset;
        }
        throw new InvalidOperationException($"No dataset tagged {systemTag}");
    }

    public async Task DisposeAsync() => await m_App.DisposeAsync();
}

/// <summary>
/// Sends over real HTTP and records each request's URI.
/// </summary>
public sealed class RecordingHttpClient : IHttpClient
{
    readonly UnityHttpClient m_Client = new();
    public List<Uri> Requests { get; } = new();

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, IProgress<HttpProgress> progress, CancellationToken cancellationToken)
    {
        // Requests can be sent from several threads at once, and List<T> is not safe for
        // concurrent adds, hence the lock.
        lock (Requests)
            Requests.Add(request.RequestUri!);
        return m_Client.SendAsync(request, completionOption, progress, cancellationToken);
    }
}
