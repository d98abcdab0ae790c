/*
 * Connects a user interface to Unity Cloud Assets through public Action fields. Request fields
 * such as onOrganisationSelected or onAssetSearch are answered by handlers that Initialize
 * subscribes, and results go back through the fields ending in Loaded. Signing in lists
 * organisations. Picking an organisation lists its asset projects and then asks for assets;
 * picking a project lists its collections and that project's assets. The Selected properties and
 * the cached project list decide the scope of every later listing or search. Saving and renaming a
 * layout make an unfrozen version, change it, freeze it and publish it, and then run an empty
 * search to refresh the asset list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.Identity;
using Unity.Cloud.Metadata;
using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Unity calls OnDestroy when this component is destroyed, so the handlers wired in Initialize
    /// are removed there.
    /// </summary>
    public class AssetService : MonoBehaviour
    {
        /// <summary>
        /// Key looked up in the locale service for the dialog shown after a layout is saved.
        /// </summary>
        const string k_UploadSuccessfulName = "UploadSuccessful";
        /// <summary>
        /// IsAssetStreamable checks for this tag; nothing here adds it to an asset.
        /// </summary>
        const string k_StreamableTag = "Streamable";
        /// <summary>
        /// Added to every asset created or saved here, and checked by IsAssetLayout.
        /// </summary>
        const string k_LayoutTag = "Layout";

        /// <summary>
        /// Milliseconds (30 s), used only as the timeout for creating a layout asset.
        /// </summary>
        const int k_TimeoutDelay = 30000;

        /// <summary>
        /// Used once in Initialize to build ServiceAccountOrganization, which is the only
        /// organisation offered to guests.
        /// </summary>
        [Tooltip("Unity Cloud Organization ID to be used for finding assets.")][SerializeField]
        string organizationId = "YOUR_ORGANIZATION_ID";

        /// <summary>
        /// Set while SaveLayout runs, so a second save started meanwhile returns false instead of
        /// uploading in parallel; both the success path and the catch block clear it.
        /// </summary>
        bool m_IsUploading;
        IdentityService m_IdentityService;
        ScreenshotService m_ScreenshotService;

        /// <summary>
        /// Replaced with a new list on each organisation load.
        /// </summary>
        List<IOrganization> m_AllOrganisations = new();
        /// <summary>
        /// Scope of the "all assets" queries, of searches with no project selected, and of the name
        /// check in CreateEmptyLayoutAsset. Each organisation selection replaces it with a new
        /// list.
        /// </summary>
        List<IAssetProject> m_AllAssetProjects = new();

        /// <summary>
        /// Searches and plain listings each keep their own source, so a new search cancels only the
        /// previous search, and a new listing only the previous listing.
        /// </summary>
        CancellationTokenSource m_AssetSearchCancellationTokenSource;
        CancellationTokenSource m_AssetRequestCancellationTokenSource;

        public IOrganization SelectedOrganization { get; private set; }
        public IAssetProject SelectedAssetProject { get; private set; }
        public IAssetCollection SelectedCollection { get; private set; }
        public IAsset SelectedAsset { get; private set; }
        public ServiceAccountOrganization ServiceAccountOrganization { get; private set; }

        IOrganizationRepository OrganizationRepository => PlatformServices.OrganizationRepository;

        /// <summary>
        /// Evaluated on each access, so the guest flag at call time picks the service-account or
        /// the signed-in repository.
        /// </summary>
        IAssetRepository AssetRepository => ProjectContext.Instance.IsGuest ? PlatformServices.ServiceAccountAssetRepository : PlatformServices.AuthenticatedAssetRepository;

        #region Initialization / Deinitialization
        /// <summary>
        /// Must run before any request action is invoked, since the handlers are only attached
        /// here. Calling it twice attaches every handler twice.
        /// </summary>
        public void Initialize(IdentityService identityService, ScreenshotService screenshotService)
        {
            m_IdentityService = identityService;
            m_ScreenshotService = screenshotService;

            onOrganisationSelected += OnOrganisationSelected;
            onRequestAssetProjects += OnRequestAssets;
            onAssetProjectSelected += OnAssetProjectSelected;
            onCollectionSelected += OnCollectionSelected;
            onAssetSelected += OnAssetSelected;
            onAssetDeselected += OnAssetDeselected;
            onAssetSearch += OnAssetSearch;
            onRequestDataForAsset += OnRequestDataForAsset;
            onRequestFileFromDataset += OnRequestFileFromDataset;
            onRequestDownloadFile += OnRequestDownloadFile;

            // Organisation loading starts from here on sign-in rather than from Initialize.
            m_IdentityService.OnAuthenticationStateChangedEvent += OnAuthStateChanged;

            // Built from the serialized field value at the time Initialize runs.
            ServiceAccountOrganization = new ServiceAccountOrganization(organizationId);
        }

        void OnDestroy()
        {
            // Each subscription made in Initialize is undone here, one for one.
            m_IdentityService.OnAuthenticationStateChangedEvent -= OnAuthStateChanged;
            onOrganisationSelected -= OnOrganisationSelected;
            onRequestAssetProjects -= OnRequestAssets;
            onAssetProjectSelected -= OnAssetProjectSelected;
            onCollectionSelected -= OnCollectionSelected;
            onAssetSelected -= OnAssetSelected;
            onAssetDeselected -= OnAssetDeselected;
            onAssetSearch -= OnAssetSearch;
            onRequestDataForAsset -= OnRequestDataForAsset;
            onRequestFileFromDataset -= OnRequestFileFromDataset;
            onRequestDownloadFile -= OnRequestDownloadFile;
        }
        #endregion

        #region Actions
        /// <summary>
        /// The request fields are public delegate fields, so other code invokes them directly.
        /// Assigning one with = instead of += would replace the handler attached in Initialize.
        /// </summary>
        public Action<List<IOrganization>> onOrganisationsLoaded;
        public Action<IOrganization> onOrganisationSelected;

        public Action<List<IAssetProject>> onAssetProjectsLoaded;
        public Action<bool> onRequestAssetProjects;
        public Action<IAssetProject> onAssetProjectSelected;

        public Action<List<IAssetCollection>> onCollectionsLoaded;
        public Action<IAssetCollection> onCollectionSelected;

        public Action<List<IAsset>> onAssetsLoaded;

        public Action<IAsset> onAssetSelected;
        public Action onAssetDeselected;

        public Action<string> onAssetSearch;

        public Action<IAsset> onRequestDataForAsset;
        public Action<List<IDataset>> onDatasetForAssetLoaded;

        public Action<IDataset> onRequestFileFromDataset;
        public Action<List<IFile>> onFilesForDatasetLoaded;

        /// <summary>
        /// Receives the files to fetch and the local folder to write them under.
        /// </summary>
        public Action<List<IFile>, string> onRequestDownloadFile;
        /// <summary>
        /// Reports a progress fraction together with the remote path of the file being downloaded.
        /// </summary>
        public Action<float, string> onDownloadProgressChanged;
        #endregion


        /// <summary>
        /// Mirrors each file's remote folder layout under destinationFolder. As async void, any
        /// exception ends the loop, so the remaining files are not fetched and the caller cannot
        /// observe the failure.
        /// </summary>
        async void OnRequestDownloadFile(List<IFile> files, string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            foreach (var file in files)
            {
                var currentFile = file.Descriptor.Path;
                // For "a/b.txt" this gives "a", so filePath is destinationFolder/a and the file
                // lands at destinationFolder/a/b.txt. For "b.txt" it is an empty string, so the
                // file goes straight into destinationFolder; only a null result falls back to the
                // whole path.
                var directoryName = Path.GetDirectoryName(file.Descriptor.Path);
                var filePath = Path.Combine(destinationFolder, directoryName ?? file.Descriptor.Path);
                var destinationPath = Path.Combine(filePath, Path.GetFileName(file.Descriptor.Path));

                // Path.Combine discards the folder when the second part is rooted, and ".."
                // segments can climb out of it. Both cases are caught here by comparing full
                // paths.
                if (!IsPathInsideFolder(destinationFolder, destinationPath))
                {
                    Debug.LogError("File " + file.Descriptor.Path + " resolves outside of the destination folder and was not downloaded");
                    continue;
                }

                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);

                // currentFile is captured per iteration, so each file's progress reports carry its
                // own path. Progress<T> posts to the synchronization context captured when it is
                // constructed.
                var progress = new Progress<HttpProgress>(progress => { DownloadProcess(progress, currentFile); });

                // Files are downloaded one after another. Each output stream is disposed at the
                // end of its own iteration, before the next file starts; an existing file is
                // replaced.
                await using var outputStream = File.Create(destinationPath);
                // No cancellation token is passed, so a download runs until it completes or
                // throws.
                await file.DownloadAsync(outputStream, progress, CancellationToken.None);
            }
        }

        /// <summary>
        /// Appending the separator keeps "C:/out" from matching "C:/outside/x". The ordinal
        /// comparison is also case-sensitive.
        /// </summary>
        static bool IsPathInsideFolder(string folder, string path)
        {
            var folderFullPath = Path.GetFullPath(folder);
            if (!folderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folderFullPath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folderFullPath, StringComparison.Ordinal);
        }

        void DownloadProcess(HttpProgress progress, string currentFile)
        {
            // A report with no known progress is forwarded as 0.
            var progressValue = progress.DownloadProgress ?? 0;
            onDownloadProgressChanged?.Invoke(progressValue, currentFile);
        }

        /// <summary>
        /// Collects every page of the dataset's files before publishing a single list.
        /// </summary>
        async void OnRequestFileFromDataset(IDataset dataset)
        {
            var files = new List<IFile>();

            await foreach (var file in dataset.ListFilesAsync(Range.All, CancellationToken.None))
            {
                files.Add(file);
            }

            onFilesForDatasetLoaded?.Invoke(files);
        }

        /// <summary>
        /// Collects every dataset of the asset before publishing a single list.
        /// </summary>
        async void OnRequestDataForAsset(IAsset asset)
        {
            var datasets = new List<IDataset>();
            await foreach (var dataset in asset.ListDatasetsAsync(Range.All, CancellationToken.None))
            {
                datasets.Add(dataset);
            }

            onDatasetForAssetLoaded?.Invoke(datasets);
        }

        void OnAssetDeselected()
        {
            SelectedAsset = null;
        }

        /// <summary>
        /// Replaces any running search. An empty name turns into a plain listing: all assets when
        /// no project is selected, otherwise the current project or collection.
        /// </summary>
        async void OnAssetSearch(string assetName)
        {
            m_AssetSearchCancellationTokenSource?.Cancel();
            m_AssetSearchCancellationTokenSource?.Dispose();

            if (string.IsNullOrEmpty(assetName))
            {
                OnRequestAssets(SelectedAssetProject == null);
                return;
            }

            // The local copy lets the end of this call tell whether a newer search has replaced
            // the field.
            var source = m_AssetSearchCancellationTokenSource = new CancellationTokenSource();

            var searchFilter = new AssetSearchFilter();
            // "chair" becomes ".*chair.*", matching any name that contains it. Escaping makes
            // "a.b" match only a literal dot.
            searchFilter.Any().Name.WithValue(new Regex(".*" + Regex.Escape(assetName) + ".*"));

            if (SelectedCollection != null)
            {
                // A selected collection narrows the search to assets in that collection path.
                searchFilter.Collections.WhereContains(SelectedCollection.Descriptor.Path);
            }

            // With no project selected, the query spans every cached project of the current
            // organisation.
            var assetQuery = SelectedAssetProject == null ?
                AssetRepository.QueryAssets(m_AllAssetProjects.Select(p => p.Descriptor))
                    .SelectWhereMatchesFilter(searchFilter).ExecuteAsync(m_AssetSearchCancellationTokenSource.Token) :
                SelectedAssetProject.QueryAssets().SelectWhereMatchesFilter(searchFilter).ExecuteAsync(m_AssetSearchCancellationTokenSource.Token);

            try
            {
                // Cancellation comes from the token given to ExecuteAsync; only cancellation is
                // caught, so other errors leave this async void method.
                var assets = await assetQuery.ToListAsync(CancellationToken.None);
                onAssetsLoaded?.Invoke(assets);
            }
            catch (OperationCanceledException)
            {
                // A newer search or listing replaced this one; its results are dropped.
            }

            // As for asset requests, a newer search's source stays so that the next search can
            // cancel it.
            if (m_AssetSearchCancellationTokenSource == source)
            {
                source.Dispose();
                m_AssetSearchCancellationTokenSource = null;
            }
        }

        void OnAssetSelected(IAsset asset)
        {
            SelectedAsset = asset;
        }

        /// <summary>
        /// Picks the query from the selection. allAssets clears project and collection and lists
        /// across every cached project. A project without a collection lists that project, and a
        /// project with a collection filters by the collection path. With no project and allAssets
        /// false, nothing matches and an empty list is published.
        /// </summary>
        async void OnRequestAssets(bool allAssets)
        {
            m_AssetRequestCancellationTokenSource?.Cancel();
            m_AssetRequestCancellationTokenSource?.Dispose();
            // Kept locally for the identity check that decides whether this call still owns the
            // field.
            var source = m_AssetRequestCancellationTokenSource = new CancellationTokenSource();

            IAsyncEnumerable<IAsset> assetQuery = null;
            try
            {
                if (allAssets)
                {
                    SelectedCollection = null;
                    SelectedAssetProject = null;
                    assetQuery = AssetRepository.QueryAssets(m_AllAssetProjects.Select(p => p.Descriptor))
                        .ExecuteAsync(m_AssetRequestCancellationTokenSource.Token);
                }
                else if (SelectedAssetProject != null && SelectedCollection == null)
                {
                    assetQuery = SelectedAssetProject.QueryAssets()
                        .ExecuteAsync(m_AssetRequestCancellationTokenSource.Token);
                }
                else if (SelectedAssetProject != null && SelectedCollection != null)
                {
                    var searchFilter = new AssetSearchFilter();
                    searchFilter.Collections.WhereContains(SelectedCollection.Descriptor.Path);
                    assetQuery = SelectedAssetProject.QueryAssets().SelectWhereMatchesFilter(searchFilter)
                        .ExecuteAsync(m_AssetRequestCancellationTokenSource.Token);
                }

                var assets = assetQuery != null
                    ? await assetQuery.ToListAsync(m_AssetRequestCancellationTokenSource.Token)
                    : new List<IAsset>();
                onAssetsLoaded?.Invoke(assets);
            }
            catch (Exception assetQueryException)
            {
                // Cancellations caused by a newer request are expected, so they are logged as
                // warnings rather than as errors.
                if (assetQueryException is TaskCanceledException or OperationCanceledException)
                {
                    Debug.LogWarning(assetQueryException.Message + ":" + assetQueryException.StackTrace);
                }
                else
                {
                    Debug.LogException(assetQueryException);
                }
            }

            // The source is released whether the query finished, failed or was cancelled; a newer
            // request's source stays, so that the next request can cancel it.
            if (m_AssetRequestCancellationTokenSource == source)
            {
                source.Dispose();
                m_AssetRequestCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Keeps the project and reloads only the assets in the chosen collection.
        /// </summary>
        void OnCollectionSelected(IAssetCollection assetCollection)
        {
            SelectedCollection = assetCollection;
            OnRequestAssets(false);
        }

        /// <summary>
        /// The collection is cleared before the request, so the listing covers the whole new
        /// project. Collections load alongside it without being awaited.
        /// </summary>
        void OnAssetProjectSelected(IAssetProject assetProject)
        {
            SelectedAssetProject = assetProject;
            SelectedCollection = null;
            _ = ListAllCollections(assetProject);
            OnRequestAssets(false);
        }

        /// <summary>
        /// Publishes the project's collections once all pages have been read.
        /// </summary>
        async Task ListAllCollections(IAssetProject assetProject)
        {
            var collections = new List<IAssetCollection>();
            await foreach (var collection in assetProject.ListCollectionsAsync(Range.All, CancellationToken.None))
            {
                collections.Add(collection);
            }
            onCollectionsLoaded?.Invoke(collections);
        }

        /// <summary>
        /// Clears project and collection, so later listings and searches start at organisation
        /// scope.
        /// </summary>
        async void OnOrganisationSelected(IOrganization organization)
        {
            SelectedOrganization = organization;
            SelectedCollection = null;
            SelectedAssetProject = null;

            Debug.Log("Getting asset projects");
            // Get the list of all asset projects on the selected organization
            // A new list each time, so a list handed earlier to listeners is not changed, and a
            // listing replaced by a newer selection neither mixes into nor reports over it.
            var assetProjects = m_AllAssetProjects = new List<IAssetProject>();
            // Passes no cancellation token; staleness is handled by the list comparison below.
            await foreach (var assetProject in AssetRepository.ListAssetProjectsAsync(SelectedOrganization.Id, Range.All, CancellationToken.None))
            {
                assetProjects.Add(assetProject);
                Debug.Log("Asset Project: " + assetProject.Name);
            }

            // Another selection replaced the list while this listing ran, so this one stops
            // without publishing.
            if (assetProjects != m_AllAssetProjects)
            {
                return;
            }

            onAssetProjectsLoaded?.Invoke(m_AllAssetProjects);
            if (m_AllAssetProjects.Count == 0)
            {
                // Listeners receive null rather than an empty list when the organisation has no
                // projects.
                onAssetsLoaded?.Invoke(null);
            }
            else
            {
                // Signed-in users get assets across all projects. Guests pass false, which with no
                // project selected yields an empty list.
                OnRequestAssets(!ProjectContext.Instance.IsGuest);
            }
        }

        /// <summary>
        /// Guests get only the service-account organisation, with no remote call. Signed-in users
        /// get every organisation the repository lists.
        /// </summary>
        async Task GetOrganisations()
        {
            m_AllOrganisations = new List<IOrganization>();
            if (ProjectContext.Instance.IsGuest)
            {
                m_AllOrganisations?.Add(ServiceAccountOrganization);
            }
            else
            {
                await foreach (var organization in OrganizationRepository.ListOrganizationsAsync(Range.All, CancellationToken.None))
                {
                    Debug.Log("Organisation: " + organization.Name);
                    m_AllOrganisations?.Add(organization);
                }
            }
            onOrganisationsLoaded?.Invoke(m_AllOrganisations);
        }

        /// <summary>
        /// Only sign-in and sign-out are handled; any other state leaves everything as it is.
        /// </summary>
        void OnAuthStateChanged(AuthenticationState state)
        {
            switch (state)
            {
                case AuthenticationState.LoggedIn:
                {
                    Debug.Log("Retrieving organisations");
                    _ = GetOrganisations();
                    break;
                }
                case AuthenticationState.LoggedOut:
                {
                    // On sign-out all cached lists and selections are dropped. In-flight
                    // searches and requests are cancelled so they cannot publish stale results.
                    m_AllOrganisations?.Clear();
                    // Clearing the cached project list empties the scope of any later "all assets"
                    // query until an organisation is selected again.
                    m_AllAssetProjects?.Clear();

                    SelectedOrganization = null;
                    SelectedAssetProject = null;
                    SelectedCollection = null;
                    SelectedAsset = null;

                    // Nulling each source after disposing it keeps a later search or request from
                    // cancelling it again.
                    m_AssetSearchCancellationTokenSource?.Cancel();
                    m_AssetSearchCancellationTokenSource?.Dispose();
                    m_AssetSearchCancellationTokenSource = null;

                    m_AssetRequestCancellationTokenSource?.Cancel();
                    m_AssetRequestCancellationTokenSource?.Dispose();
                    m_AssetRequestCancellationTokenSource = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the event-driven listing, this returns the assets of every cached project
        /// directly, with no cancellation.
        /// </summary>
        public async Task<List<IAsset>> GetAllAssets()
        {
            return await AssetRepository.QueryAssets(m_AllAssetProjects.Select(p => p.Descriptor))
                .ExecuteAsync(CancellationToken.None).ToListAsync(CancellationToken.None);
        }

        /// <summary>
        /// Retrieve layout assets from asset
        /// </summary>
        public async Task<Layout> RetrieveLayoutFromJson(IAsset asset)
        {
            // Reads the first file ending in .json from the source dataset. It returns null when
            // that download is empty, when the layout names a different organisation, or when no
            // such file exists. SelectedOrganization must be set.
            var dataset = await asset.GetSourceDatasetAsync(CancellationToken.None);
            await foreach (var file in dataset.ListFilesAsync(Range.All, CancellationToken.None))
            {
                if (file.Descriptor.Path.EndsWith(".json"))
                {
                    var response = await Utilities.DownloadFile((await file.GetDownloadUrlAsync(CancellationToken.None)).ToString());
                    if (response.Length == 0)
                    {
                        Debug.LogError("Failed to download layout file " + file.Descriptor.Path);
                        return null;
                    }
                    Debug.Log("Layout file " + file.Descriptor.Path + " downloaded successfully");
                    //convert response to string
                    var layoutJson = System.Text.Encoding.UTF8.GetString(response);
                    var layout = JsonUtility.FromJson<Layout>(layoutJson);
                    // The layout stores its organisation as a string, so it is compared with the
                    // string form of the selected organisation's id.
                    if (layout.OrganizationID != SelectedOrganization.Id.ToString())
                    {
                        Debug.LogError(
                            $"Layout {layout.Name} does not belong to organization {SelectedOrganization.Id}");
                        return null;
                    }

                    Debug.Log("Layout " + layout.Name + " retrieved from asset " + asset.Name);
                    // The asset is attached so that a later SaveLayout knows where to upload.
                    layout.Asset = asset;
                    return layout;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates an Experience asset tagged as a layout in the given project, and returns null on
        /// failure or timeout.
        /// </summary>
        async Task<IAsset> CreateEmptyLayoutAsset(string assetName, IAssetProject assetProject)
        {
            if (assetProject == null)
            {
                Debug.LogError("Asset project is null");
                return null;
            }

            // Shows the progress indicator until the matching Dequeue once the try block finishes.
            ProgressManager.Enqueue();
            await foreach (var asset in AssetRepository.QueryAssets(m_AllAssetProjects.Select(p => p.Descriptor)).ExecuteAsync(CancellationToken.None))
            {
                // Names are compared in enumeration order: if "Room" is followed by "Room_new",
                // the name grows to "Room_new_new".
                if (asset.Name == assetName)
                {
                    assetName += "_new";
                }
            }

            IAsset createdAsset = null;
            // The 30-second timeout covers only the creation call. When it fires, the cancellation
            // is logged and null is returned.
            using var cancellationTokenSource = new CancellationTokenSource(k_TimeoutDelay);
            try
            {
                createdAsset = await assetProject.CreateAssetAsync(new AssetCreation(assetName)
                {
                    Type = AssetType.Experience,
                    Tags = new List<string>
                    {
                        k_LayoutTag
                    }
                }, cancellationTokenSource.Token);

                if (createdAsset == null)
                {
                    Debug.LogError("Failed to create asset: " + assetName);
                    return null;
                }

                Logger.Log("Created asset " + createdAsset.Name);
                // An empty search falls back to a plain listing, so the new asset appears in the
                // list.
                onAssetSearch?.Invoke(string.Empty);
            }
            catch (OperationCanceledException ex)
            {
                Debug.LogException(ex);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }

            ProgressManager.Dequeue();
            return createdAsset;
        }

        /// <summary>
        /// Creates a new asset in the first project linked to the layout's current asset, then
        /// points the layout at it under the new name. The layout object keeps these changes even
        /// when the save fails.
        /// </summary>
        public async Task<Layout> SaveNewLayout(Layout layout, string layoutName)
        {
            //get the linked project for the asset
            var assetProject = await layout.Asset.GetLinkedProjectsAsync(CancellationToken.None).GetFirstOrDefaultAsync(CancellationToken.None);
            var asset = await CreateEmptyLayoutAsset(layoutName, assetProject);
            if (asset == null)
            {
                Debug.LogError("Failed to create asset");
                return null;
            }
            layout.Asset = asset;
            layout.Name = layoutName;
            return await SaveLayout(layout) ? layout : null;
        }


        /// <summary>
        /// Runs these steps in order: unfreeze if needed, replace the layout json, replace the
        /// preview image, update tags and description, freeze, then move through Queue, Validate
        /// and Publish. Any exception shows a dialog and returns false.
        /// </summary>
        public async Task<bool> SaveLayout(Layout layout)
        {
            if (layout.Asset == null)
            {
                Debug.LogError("Layout does not have an asset assigned");
                Dialog.DisplayInfo("Layout does not have an asset assigned");
                return false;
            }

            if (m_IsUploading)
            {
                Debug.LogError("Already uploading an asset");
                Logger.Log("Already uploading an asset");
                return false;
            }

            m_IsUploading = true;
            ProgressManager.Enqueue();
            try
            {
                Logger.Log("Starting upload process");

                var unfrozenAsset = layout.Asset;
                if (unfrozenAsset.IsFrozen)
                {
                    // A frozen asset cannot be edited, so every step below works on the new
                    // unfrozen version.
                    unfrozenAsset = await unfrozenAsset.CreateUnfrozenVersionAsync(CancellationToken.None);
                }

                var sourceDataset = await unfrozenAsset.GetSourceDatasetAsync(CancellationToken.None);
                var files = sourceDataset.ListFilesAsync(Range.All, CancellationToken.None);
                var filesToRemove = new List<IFile>();
                await foreach (var file in files)
                {
                    // Matching is by suffix, so for the name Office a file at any folder depth
                    // ending in Office.json is replaced.
                    if (file.Descriptor.Path.EndsWith(layout.Name + ".json"))
                    {
                        filesToRemove.Add(file);
                    }
                }
                // Removal waits until the listing has finished, so the dataset is not changed
                // while it is being enumerated.
                foreach (var file in filesToRemove)
                {
                    await sourceDataset.RemoveFileAsync(file.Descriptor.Path, CancellationToken.None);
                    Logger.Log("Removed existing layout  " + file.Descriptor.Path);
                }


                var fileCreation = new FileCreation(layout.Name + ".json");
                // The json is written under the layout's name at the dataset root.
                await sourceDataset.UploadFileAsync(fileCreation, GetLayoutMemoryStream(layout), null, CancellationToken.None);
                Logger.Log("Uploaded new layout file " + fileCreation.Path);

                var previewDataset = await unfrozenAsset.GetPreviewDatasetAsync(CancellationToken.None);
                var previewFiles = previewDataset.ListFilesAsync(Range.All, CancellationToken.None);
                var previewFileCreation = new FileCreation("Preview.png");
                filesToRemove.Clear();
                await foreach (var file in previewFiles)
                {
                    filesToRemove.Add(file);
                }

                // Every preview file is dropped, and the cached thumbnail is cleared with each
                // removal, before the new screenshot is uploaded.
                foreach (var file in filesToRemove)
                {
                    await previewDataset.RemoveFileAsync(file.Descriptor.Path, CancellationToken.None);
                    Utilities.RemoveThumbnailCache(layout.Asset);
                }

                await previewDataset.UploadFileAsync(previewFileCreation, GetScreenshotMemoryStream(), null, CancellationToken.None);
                Logger.Log("Uploaded new preview file " + previewFileCreation.Path);

                var assetUpdate = new AssetUpdate(unfrozenAsset)
                {
                    Description = $"Updated layout at {DateTime.Now}",
                    Tags = new List<string>
                    {
                        k_LayoutTag
                    }
                };
                await unfrozenAsset.UpdateAsync(assetUpdate, CancellationToken.None);
                Logger.Log("Updated asset " + unfrozenAsset.Name);

                // Freezing comes after all file and metadata changes, because the frozen version
                // is the one that gets published.
                await unfrozenAsset.FreezeAsync("Saved " + unfrozenAsset.Name + " layout.", CancellationToken.None);
                Logger.Log("Froze asset " + unfrozenAsset.Name);

                // The status actions run in sequence, each awaited before the next.
                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Queue, CancellationToken.None);
                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Validate, CancellationToken.None);
                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Publish, CancellationToken.None);
                Logger.Log("Published asset " + unfrozenAsset.Name);

                Dialog.DisplayInfo(ProjectContext.Instance.LocaleService.GetString(k_UploadSuccessfulName));
                m_IsUploading = false;
                ProgressManager.Dequeue();
                // Refreshes the asset list only after the indicator and the upload flag are
                // released.
                onAssetSearch?.Invoke(string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
                Dialog.DisplayInfo("Error occured: " + ex.Message);
                m_IsUploading = false;
                ProgressManager.Dequeue();
                return false;
            }
        }

        /// <summary>
        /// Serializes the layout with JsonUtility into a stream rewound to position 0 so the upload
        /// reads it from the start. StreamWriter defaults to UTF-8 without a byte order mark, and
        /// the writer is left undisposed because disposing it would close the stream.
        /// </summary>
        MemoryStream GetLayoutMemoryStream(Layout layout)
        {
            var ms = new MemoryStream();
            var jsonData = JsonUtility.ToJson(layout);
            var writer = new StreamWriter(ms);
            writer.Write(jsonData);
            writer.Flush();
            ms.Position = 0;
            return ms;
        }

        MemoryStream GetScreenshotMemoryStream()
        {
            // Encodes the current screenshot as PNG bytes.
            return new MemoryStream(m_ScreenshotService.GetScreenshot().EncodeToPNG());
        }

        /// <summary>
        /// Unlike SaveLayout, this always creates an unfrozen version, then applies the new name,
        /// freezes and publishes. Errors are shown in a dialog rather than thrown.
        /// </summary>
        public async Task RenameAsset(IAsset asset, string newName)
        {
            var previousName = asset.Name;
            // The update is built from the original asset before unfreezing, carrying only the new
            // name.
            var assetUpdate = new AssetUpdate(asset)
            {
                Name = newName
            };
            try
            {
                var unfrozenAsset = asset;
                unfrozenAsset = await unfrozenAsset.CreateUnfrozenVersionAsync(CancellationToken.None);
                Logger.Log("Unfroze asset " + unfrozenAsset.Name);

                await unfrozenAsset.UpdateAsync(assetUpdate, CancellationToken.None);
                Logger.Log("Updating asset " + unfrozenAsset.Name);

                await unfrozenAsset.FreezeAsync("Renamed layout: "+ previousName + " -> " + unfrozenAsset.Name + ".", CancellationToken.None);
                Logger.Log("Froze asset " + unfrozenAsset.Name);

                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Queue, CancellationToken.None);
                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Validate, CancellationToken.None);
                await unfrozenAsset.UpdateStatusAsync(AssetStatusAction.Publish, CancellationToken.None);
                Logger.Log("Published asset " + unfrozenAsset.Name);

                onAssetSearch?.Invoke(string.Empty);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
                Dialog.DisplayInfo($"Error occured: {ex}");
            }
        }

        /// <summary>
        /// Removes the asset from each project it is linked to, rather than deleting it, then
        /// refreshes the list.
        /// </summary>
        public async Task DeleteAsset(IAsset asset)
        {
            try
            {
                //get the linked project for the asset
                var linkedAssetProjects = await asset.GetLinkedProjectsAsync(CancellationToken.None).ToListAsync(CancellationToken.None);
                foreach (var assetProject in linkedAssetProjects)
                {
                    //unlink the asset from the project
                    await assetProject.UnlinkAssetsAsync(new List<IAsset> { asset }, CancellationToken.None);
                }

                onAssetSearch?.Invoke(string.Empty);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
                Dialog.DisplayInfo($"Error occured: {ex}");
            }
        }

        public bool IsAssetStreamable(IAsset asset)
        {
            // True only when the asset carries the exact Streamable tag.
            return asset.Tags.Contains(k_StreamableTag);
        }

        public bool IsAssetPlaceable(IAsset asset)
        {
            // Only Model assets count as placeable, whatever their tags.
            return asset.Type == AssetType.Model;
        }

        public bool IsAssetLayout(IAsset asset)
        {
            // True for assets carrying the Layout tag that creation and saving add.
            return asset.Tags.Contains(k_LayoutTag);
        }
    }
}
