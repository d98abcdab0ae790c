using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.AssetManager
{
    /// <summary>
    /// This implementation of <see cref="IStreamableModel"/> allows for loading a streamable dataset from the asset manager.
    /// <remark>
    /// Using this class entitles the calling code base to an <see cref="IServiceHttpClient"/> with proper authentication.
    /// </remark>
    /// </summary>
    internal sealed class StreamableDataset : IStreamableModel
    {
        public const string DatasetTag = "Streamable";
        public const string RootFileName = "tileset.json";
        public const string PreviewFileName = "preview.glb";

        /// <summary>
        /// Matches only library file links of the form .../projects/{guid}/assets/{24
        /// chars}/versions/{id}/datasets/{guid}/files/{path}; any other URI, including an already
        /// signed download link, is passed to the provider unchanged. The 100 ms timeout makes a
        /// slow match throw rather than stall a request.
        /// </summary>
        private static readonly Regex k_AssetManagerPattern = new (@"https{0,1}://.*/projects/\w{8}-\w{4}-\w{4}-\w{4}-\w{12}/assets/\w{24}/versions/[\w_-]+/datasets/\w{8}-\w{4}-\w{4}-\w{4}-\w{12}/files/.+",
            RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

        private readonly IResourceProvider m_Provider;
        /// <summary>
        /// Resolving the root URI is deferred to this delegate, so constructors never call the
        /// service; a missing asset, dataset or file only surfaces when GetRootUriAsync is awaited.
        /// </summary>
        private readonly Func<CancellationToken, Task<Uri>> m_RootUriGetter;

        /// <inheritdoc />
        public ModelStreamId Id { get; } = ModelStreamId.Create();

        /// <summary>
        /// All public constructors funnel here; they differ only in how the root URI is found.
        /// </summary>
        private StreamableDataset(Func<CancellationToken, Task<Uri>> rootUriGetter, IServiceHttpClient serviceHttpClient)
        {
            m_RootUriGetter = rootUriGetter;

            // One provider serves both the signed-link lookup and the tile fetch, so both use the
            // same authenticated client.
            m_Provider = ResourceProviderFactory.CreateAssetManagerProvider(serviceHttpClient);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamableDataset"/> class.
        /// </summary>
        /// <remarks>This assumes the streamable tileset is located in a dataset tagged with "Streamable" and has the default root file name of "tileset.json"</remarks>
        /// <param name="asset">The <see cref="IAsset"/> to load.</param>
        /// <param name="serviceHttpClient">The <see cref="IServiceHttpClient"/> with proper authentication.</param>
        /// <exception cref="ArgumentException">When the asset is invalid.</exception>
        public StreamableDataset(IAsset asset, IServiceHttpClient serviceHttpClient) : this(token => GetRootUriAsync(asset, DatasetTag, RootFileName, token), serviceHttpClient)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamableDataset"/> class.
        /// </summary>
        /// <remarks>This assumes the streamable tileset file name is set to the default root file name of "tileset.json"</remarks>
        /// <param name="asset">The <see cref="IAsset"/> to load.</param>
        /// <param name="tag">The <see cref="IDataset"/> tag containing the streamable tileset.</param>
        /// <param name="serviceHttpClient">The <see cref="IServiceHttpClient"/> with proper authentication.</param>
        /// <exception cref="ArgumentException">When the asset is invalid.</exception>
        public StreamableDataset(IAsset asset, string tag, IServiceHttpClient serviceHttpClient) : this(token => GetRootUriAsync(asset, tag, RootFileName, token), serviceHttpClient)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamableDataset"/> class.
        /// </summary>
        /// <param name="asset">The <see cref="IAsset"/> to load.</param>
        /// <param name="tag">The <see cref="IDataset"/> tag containing the streamable tileset.</param>
        /// <param name="fileName">The root file name containing the streamable tileset.</param>
        /// <param name="serviceHttpClient">The <see cref="IServiceHttpClient"/> with proper authentication.</param>
        /// <exception cref="ArgumentException">When the asset is invalid.</exception>
        public StreamableDataset(IAsset asset, string tag, string fileName, IServiceHttpClient serviceHttpClient) : this(token => GetRootUriAsync(asset, tag, fileName, token), serviceHttpClient)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamableDataset"/> class.
        /// </summary>
        /// <remarks>This assumes the streamable tileset file name is set to the default root file name of "tileset.json"</remarks>
        /// <param name="dataset">The <see cref="IDataset"/> to load.</param>
        /// <param name="serviceHttpClient">The <see cref="IServiceHttpClient"/> with proper authentication.</param>
        /// <exception cref="ArgumentException">When the dataset is invalid.</exception>
        public StreamableDataset(IDataset dataset, IServiceHttpClient serviceHttpClient) : this(token => GetRootUriAsync(dataset, RootFileName, token), serviceHttpClient)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamableDataset"/> class.
        /// </summary>
        /// <param name="dataset">The <see cref="IDataset"/> to load.</param>
        /// <param name="fileName">The root file name containing the streamable tileset.</param>
        /// <param name="serviceHttpClient">The <see cref="IServiceHttpClient"/> with proper authentication.</param>
        /// <exception cref="ArgumentException">When the dataset is invalid.</exception>
        public StreamableDataset(IDataset dataset, string fileName, IServiceHttpClient serviceHttpClient) : this(token => GetRootUriAsync(dataset, fileName, token), serviceHttpClient)
        { }

        /// <summary>
        /// Turns the null result of the Try variant into an ArgumentException, so callers get
        /// either a usable URI or an exception.
        /// </summary>
        private static async Task<Uri> GetRootUriAsync(IAsset asset, string tag, string fileName, CancellationToken cancellationToken)
        {
            if (asset == null)
            {
                ThrowHelper.ThrowArgumentNull(nameof(asset));
            }

            // A missing root file and a root file with no dataset carrying the tag both come back
            // as null here and end in the same exception.
            var uri = await TryGetRootUriAsync(asset, tag, fileName, cancellationToken);

            if (uri == null)
            {
                ThrowHelper.ThrowArgumentException($"The IAsset {asset.Name} does not contain a streamable IDataset.", nameof(asset));
            }

            return uri;
        }

        private static async Task<Uri> GetRootUriAsync(IDataset dataset, string fileName, CancellationToken cancellationToken)
        {
            var uri = await TryGetRootUriAsync(dataset, fileName, cancellationToken);

            // Checked after the lookup so a cancelled call reports cancellation instead of a "file
            // not found" error built from a null result.
            cancellationToken.ThrowIfCancellationRequested();

            if (uri == null)
            {
                ThrowHelper.ThrowArgumentException($"The IDataset {dataset.Name} does not contain a file named {fileName}.", nameof(dataset));
            }

            return uri;
        }

        /// <inheritdoc />
        public async Task<Uri> GetRootUriAsync(CancellationToken cancellationToken)
        {
            return await m_RootUriGetter(cancellationToken);
        }

        /// <summary>
        /// Returns null when the dataset has no such file, leaving the choice of exception to the
        /// caller.
        /// </summary>
        private static async Task<Uri> TryGetRootUriAsync(IDataset dataset, string fileName, CancellationToken cancellationToken)
        {
            if (dataset == null)
            {
                ThrowHelper.ThrowArgumentNull(nameof(dataset));
            }

            var file = await dataset.GetFileAsync(fileName, cancellationToken);

            // The URL is built from the name, not the fetched file; the fetch only proves the file
            // exists.
            return file == null ? null : dataset.GetFileUrl(fileName);
        }

        /// <summary>
        /// Returns null rather than throwing when the asset has no root file or no linked dataset
        /// matches the tag.
        /// </summary>
        private static async Task<Uri> TryGetRootUriAsync(IAsset asset, string tag, string fileName, CancellationToken cancellationToken)
        {
            IFile rootFile;
            try
            {
                rootFile = await asset.GetFileAsync(fileName, cancellationToken);
            }
            catch (NotFoundException)
            {
                // Only NotFoundException means "not streamable"; other service errors propagate to
                // the caller.
                return null;
            }

            // Datasets are scanned in the order returned and the first match wins, so if several
            // carry the tag only one is used.
            await foreach (var linkedDataset in rootFile.GetLinkedDatasetsAsync(Range.All, cancellationToken))
            {
                // A null, empty or whitespace tag accepts the first linked dataset. The tag is
                // compared against system tags only.
                if (string.IsNullOrWhiteSpace(tag) || linkedDataset.SystemTags.Contains(tag))
                {
                    return linkedDataset.GetFileUrl(fileName);
                }
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
        {
            // Library links must be swapped for a signed link first; non-matching URIs, such as
            // relative tile links resolved elsewhere, go straight to the provider.
            if (k_AssetManagerPattern.IsMatch(uri.AbsoluteUri))
            {
                uri = await GetRedirectUriAsync(uri, cancellationToken);
            }

            return await m_Provider.Request(uri, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
        {
            // Same swap as the overload above. The options are not applied to the redirect lookup,
            // only to the final fetch.
            if (k_AssetManagerPattern.IsMatch(uri.AbsoluteUri))
            {
                uri = await GetRedirectUriAsync(uri, cancellationToken);
            }

            return await m_Provider.Request(uri, options, cancellationToken);
        }

        /// <summary>
        /// Asks the service for a pre-signed link to the file instead of the file body, then
        /// returns that link for the real download.
        /// </summary>
        private async Task<Uri> GetRedirectUriAsync(Uri uri, CancellationToken cancellationToken)
        {
            var builder = new UriBuilder(uri);
            // Existing query parameters are kept; only "url" is added or overwritten.
            var query = HttpUtility.ParseQueryString(builder.Query);

            // This query returns the pre-signed url for a given asset file
            query["url"] = "true";
            builder.Query = query.ToString();

            var response = await m_Provider.Request(builder.Uri, cancellationToken);

            // Stops before reading the body if cancellation came during the request.
            cancellationToken.ThrowIfCancellationRequested();

            var json = await response.GetContentAsStringAsync();
            var redirectResponse = JsonSerialization.Deserialize<RedirectResponse>(json);

            // A body that deserializes to nothing is reported as a null Location argument.
            if (redirectResponse == null)
            {
                ThrowHelper.ThrowArgumentNull(nameof(RedirectResponse.Location));
            }

            return new Uri(redirectResponse.Location);
        }

        /// <summary>
        /// Shape of the JSON returned for a "url=true" request; only Location is read.
        /// </summary>
        private class RedirectResponse
        {
            public string Location { get; set; }
        }
    }
}
