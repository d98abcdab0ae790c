/*
 * Drives the whole demo program through ProgramSession commands (click, type, pick, mouse, press,
 * wait, show, scene) against the stub CloudService the collection shares, covering sign-in, guest
 * mode, browsing and search, asset details, streaming, placing models, saving and loading layouts,
 * renaming and deleting, language switching, downloads and refused loads or saves. Each test opens
 * its own session. Assets needed beyond the sample data are created through the SDK outside the
 * program and are then found in the UI by grid item name, GridItem_ followed by the asset id.
 * Results are read both from UI dumps returned by "show" and from the services of
 * ProjectContext.Instance. SDK calls from test code run on the thread pool and are waited for
 * synchronously.
 */
using System.Text;
using Unity.Cloud.Assets;
using Unity.Cloud.Common;
using Unity.Cloud.CSEDemo;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tests.Program;

/// <summary>
/// The account, browsing, streaming and layout jobs, run from the start program with typed commands against
/// CloudService's sample data.
/// </summary>
[Collection("Engine")]
public sealed class AssetManagerJobsTests(CloudServiceFixture cloud)
{
    /// <summary>
    /// Grid item names of three sample-data assets, in the GridItem_ plus asset id form used
    /// elsewhere in this class.
    /// </summary>
    const string k_OfficeBuilding = "GridItem_65a1b2c3d4e5f6a7b8c9d0e1";
    const string k_Chair = "GridItem_66b2c3d4e5f6a7b8c9d0e1f2";
    const string k_Showroom = "GridItem_67c3d4e5f6a7b8c9d0e1f2a3";

    /// <summary>
    /// Read through the singleton on every access, so it always reflects the running session's
    /// services.
    /// </summary>
    static AssetService Assets => ProjectContext.Instance.AssetService;

    static Layout Current => ProjectContext.Instance.LayoutService.Current;

    /// <summary>A layout asset of the sample project holding <paramref name="json"/>, made outside the program.</summary>
    IAsset CreateLayoutAsset(string name, string json) => Task.Run(() => CreateLayoutAssetAsync(name, json)).GetAwaiter().GetResult();

    /// <summary>
    /// A layout asset is an Experience-type asset tagged Layout whose source dataset holds the JSON
    /// as &lt;name&gt;.json.
    /// </summary>
    async Task<IAsset> CreateLayoutAssetAsync(string name, string json)
    {
        var asset = await CreateAssetAsync(name, AssetType.Experience, "Layout");
        var source = await asset.GetSourceDatasetAsync(default);
        await source.UploadFileAsync(new FileCreation(name + ".json"), new MemoryStream(Encoding.UTF8.GetBytes(json)), null, default);
        return asset;
    }

    async Task<IAsset> CreateAssetAsync(string name, AssetType type, params string[] tags)
    {
        // FirstAsync throws if the organization has no project.
        var project = await cloud.AssetRepository.ListAssetProjectsAsync(new OrganizationId(CloudServiceFixture.OrganizationId), Range.All, default)
            .FirstAsync();
        return await project.CreateAssetAsync(new AssetCreation(name) { Type = type, Tags = tags.ToList() }, default);
    }

    [Fact]
    public void SignInShowsTheUserAndSignOutShowsLoggedOut()
    {
        using var session = new ProgramSession();

        // The wait lets the asynchronous sign-in finish before the status label is read.
        Assert.Contains("Local User (local.user@example.com)", session.Run("click LoginButton", "wait 2", "show IdentityStatusLabel"));
        // Once signed in, the login button is no longer part of the header.
        Assert.DoesNotContain("#LoginButton", session.Run("show Left"));

        var header = session.Run("click LogoutButton", "wait 1", "show Left");
        Assert.Contains("text=\"Logged Out\"", header);
        Assert.Contains("#LoginButton", header);
        // After sign-out the organisation picker is gone from the asset manager UI.
        Assert.DoesNotContain("#OrganisationButton", session.Run("show AssetManagerUI-container"));
    }

    [Fact]
    public void GuestModeSelectsTheServiceAccountOrganizationProjectAndLayouts()
    {
        using var session = new ProgramSession();

        var assets = session.Run("click GuestButton", "wait 2", "show Asset");

        Assert.Contains("label=\"CSE Demo Organization\"", assets);
        Assert.Contains("text=\"Showroom\"", assets);
        // Guest mode opens with the Layouts collection selected, so a layout is listed and a plain
        // model is not.
        Assert.DoesNotContain("text=\"Chair\"", assets);
        Assert.Equal("Unity Cloud Demo", Assets.SelectedAssetProject.Name);
        Assert.Equal("Layouts", Assets.SelectedCollection.Name);
        Assert.Contains("Guest Mode", session.Run("show IdentityStatusLabel"));
    }

    [Fact]
    public void BrowsingOrganizationsProjectsCollectionsAndSearch()
    {
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2");

        Assert.Contains("text=\"Demo Organization\"", session.Run("click OrganisationButton", "show OrganisationList"));
        session.Run("pick OrganisationList 0", "wait 2");
        // Picking the first organisation stores its id in PlayerPrefs under SelectedOrganisation;
        // the list then closes, so showing it returns nothing.
        Assert.Equal(CloudServiceFixture.OrganizationId, PlayerPrefs.GetString("SelectedOrganisation"));
        Assert.Empty(session.Run("show OrganisationList"));

        // Clicks can target elements by their visible text as well as by name.
        var layouts = session.Run("click Unity Cloud Demo", "wait 1", "click Layouts", "wait 1", "show AssetScrollContent");
        Assert.Contains("Showroom", layouts);
        Assert.DoesNotContain("Office Building", layouts);
        // Search runs on All Assets: "Cha" keeps Chair and drops Showroom.
        var found = session.Run("click All Assets", "wait 1", "type SearchBar Cha", "wait 1", "show AssetScrollContent");
        Assert.Contains("Chair", found);
        Assert.DoesNotContain("Showroom", found);
        Assert.Contains("Office Building", session.Run("click ClearSearch", "wait 1", "show AssetScrollContent"));
        // A blank search text brings the full list back as ClearSearch did.
        Assert.Contains("Showroom", session.Run("type SearchBar ", "wait 1", "show AssetScrollContent"));
    }

    [Fact]
    public void AssetInformationAndThumbnails()
    {
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2");

        var panel = session.Run($"click {k_OfficeBuilding}", "wait 1", "show AssetInfoPanelRoot");

        Assert.Contains("text=\"Office Building\"", panel);
        Assert.Contains("text=\"Model\"", panel);
        Assert.Contains("text=\"02-Nov-2026 09:30:00\"", panel);
        Assert.Contains("text=\"Dana Designer\"", panel);
        Assert.Contains("#StreamButton", panel);
        Assert.DoesNotContain("#LoadLayoutButton", panel);
        // The grid item's thumbnail ends up as the background image of its IconPlaceHolder.
        var thumbnail = UIHost.Find(k_OfficeBuilding).Q("IconPlaceHolder").style.backgroundImage.value.texture;
        Assert.NotNull(thumbnail);
        var icon = new VisualElement();
        // On a failed icon load a model falls back to the Icons/Blank texture.
        AssetManagerUIController.AssetIconLoadFailed(icon, AssetType.Model);
        Assert.Equal(Resources.Load<Texture2D>("Icons/Blank"), icon.style.backgroundImage.value.texture);

        // A thumbnail that arrives after another asset was selected changes nothing of the panel.
        Utilities.RemoveThumbnailCache(Task.Run(() => cloud.FindAssetAsync("Showroom")).GetAwaiter().GetResult());
        // The two clicks happen without a wait, so Showroom's refetched thumbnail can arrive with
        // Office Building selected; the panel must still show Stream and not Load Layout.
        panel = session.Run($"click {k_Showroom}", $"click {k_OfficeBuilding}", "wait 1", "show AssetInfoPanelRoot");
        Assert.Contains("#StreamButton", panel);
        Assert.DoesNotContain("#LoadLayoutButton", panel);

        // With no layout open, Add places nothing.
        session.Run($"click {k_Chair}", "wait 1", "click AddButton");
        // No layout exists, so Add leaves the current layout null.
        Assert.Null(Current);
    }

    [Fact]
    public void StreamingAnAssetOpensANewLayoutAroundTheCamera()
    {
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2", $"click {k_OfficeBuilding}", "wait 1");

        // The progress indicator is checked before any wait, right after the click.
        Assert.Contains("#ProgressIndicator", session.Run("click StreamButton", "show ProgressUI-container"));
        var scene = session.Run("wait 3", "scene");

        Assert.Contains("tiles/0.glb", scene);
        Assert.Contains("Office Building", session.Run("show LayoutNameLabel"));
        // Extents are half sizes of the streamed asset's bounds.
        Assert.Equal(new Vector3(8, 5, 4), Current.InitialAsset.Bounds.extents);
        Assert.DoesNotContain("#ProgressIndicator", session.Run("show ProgressUI-container"));
        Assert.Contains("Stage created", session.Run("show LogLabel"));

        // Streaming again leaves the streaming scene once.
        var mainSceneLoads = 0;
        // Subscribed only after the first stream, so only main-scene loads caused by the second
        // stream are counted.
        ProjectContext.Instance.AppStateService.onMainSceneLoad += () => mainSceneLoads++;
        session.Run("click AssetManagerButton", $"click {k_OfficeBuilding}", "wait 1", "click StreamButton", "wait 3");
        // Exactly one main-scene load is expected for the second stream.
        Assert.Equal(1, mainSceneLoads);
    }

    [Fact]
    public void AddingAPlaceableModelPlacesItsGlbAndCountsItsVariations()
    {
        using var session = new ProgramSession();

        session.OpenLayout(chairs: 1);

        var chair = Assert.Single(Current.PlaceableObjects);
        Assert.Equal("Chair.glb", chair.GlbName);
        // Two variations, which the hierarchy shows as current over total, Chair(1/2).
        Assert.Equal(2, chair.VariationCount);
        Assert.Contains("Chair_Variant1", session.Run("scene"));
        Assert.Contains("text=\"Chair(1/2)\"", session.Run("show HierarchyPanel"));

        // A chair added after the first was removed (the cached model it is copied from) is shown and can be picked.
        session.Run("click Delete", "click ConfirmButton", "click AssetManagerButton", $"click {k_Chair}", "wait 1", "click AddButton");
        // Blocks until the re-added chair exists and is a different object from the deleted one.
        ProgramSession.Until(() => Current.PlaceableObjects.Count == 1 && Current.PlaceableObjects[0] != chair);
        // Points into the view and sends the select action; the new chair must become the
        // selection.
        session.Run("mouse 960 470", "press Player/SelectObject");
        Assert.Same(Current.PlaceableObjects[0], ProjectContext.Instance.LayoutService.SelectedObject);

        // A model without a GLB places nothing, and its loading ends.
        var crate = Task.Run(() => CreateAssetAsync("Crate", AssetType.Model)).GetAwaiter().GetResult();
        session.Run("click AssetManagerButton", "click All Assets", "wait 1", $"click GridItem_{crate.Descriptor.AssetId}", "wait 1", "click AddButton", "wait 2");
        Assert.Single(Current.PlaceableObjects);
        // Even though nothing is placed, progress must end and not stay busy.
        Assert.False(ProgressManager.IsBusy);
    }

    [Fact]
    public void SavingALayoutAsANewAssetThenAgainAndLoadingIt()
    {
        using var session = new ProgramSession();
        session.OpenLayout(chairs: 1, guest: true);
        // Moves the chair so the saved JSON and the reload can be checked against this position.
        Current.PlaceableObjects[0].Transform.position = new Vector3(2, 0, 1);
        PlayerLoop.RunFrame(10f); // the first screenshot, the preview, is taken after 10 s
        // Showroom is already taken by a sample asset; the saved asset comes out as Showroom_new,
        // as asserted below.
        session.Run("click SetDefaultCameraButton", "click SaveAsButton", "type TextInput Showroom", "click ConfirmButton", "wait 3");

        Assert.Contains(ProjectContext.Instance.LocaleService.GetString("UploadSuccessful"), session.Run("show MessageLabel"));
        var saved = Current.Asset;
        Assert.Equal("Showroom_new", saved.Name);
        // The layout file keeps the typed name, Showroom.json, though the asset was renamed.
        var file = ProgramSession.Wait(saved.GetFileAsync("Showroom.json", default));
        var json = Encoding.UTF8.GetString(ProgramSession.Wait(Utilities.DownloadFile(ProgramSession.Wait(file.GetDownloadUrlAsync()).ToString())));
        // The layout JSON refers to the placed chair by its asset id.
        Assert.Contains("\"AssetID\":\"66b2c3d4e5f6a7b8c9d0e1f2\"", json);
        Assert.Contains("\"Position\":{\"x\":2.0,\"y\":0.0,\"z\":1.0}", json);
        Assert.Contains("\"DefaultCameraPosition\":{\"x\":0.0,\"y\":1.0,\"z\":-10.0}", json);
        // The screenshot taken after the ten-second frame is stored as Preview.png in the preview
        // dataset.
        Assert.NotNull(ProgramSession.Wait(ProgramSession.Wait(saved.GetPreviewDatasetAsync()).GetFileAsync("Preview.png", default)));
        Assert.Contains("Showroom_new", session.Run("click ConfirmButton", "click AssetManagerButton", "click All Assets", "wait 1", "show AssetScrollContent"));

        // Saving again creates version 2 and freezes it.
        session.Run("click SaveButton", "wait 3", "click ConfirmButton");
        var latest = Task.Run(() => cloud.FindAssetAsync("Showroom_new")).GetAwaiter().GetResult();
        Assert.Equal("2", latest.Descriptor.AssetVersion.ToString());
        Assert.True(latest.IsFrozen);

        // Moves the camera away so the load below proves the saved default camera position is
        // restored.
        Camera.main.transform.position = new Vector3(5, 5, 5);
        session.Run($"click GridItem_{saved.Descriptor.AssetId}", "wait 1", "click LoadLayoutButton", "wait 3");
        Assert.Equal(new Vector3(0, 1, -10), Camera.main.transform.position);
        Assert.Equal(new Vector3(2, 0, 1), Assert.Single(Current.PlaceableObjects).Transform.position);
        Assert.Contains("tiles/0.glb", session.Run("scene"));
    }

    [Fact]
    public void SignedInANewLayoutIsSavedAsAndALoadedLayoutIsSaved()
    {
        using var session = new ProgramSession();
        session.OpenLayout(chairs: 0);
        PlayerLoop.RunFrame(10f);
        var saved = ProjectContext.Instance.LocaleService.GetString("UploadSuccessful");

        // A new layout that was never saved has no Save button, only Save As.
        Assert.Empty(session.Run("show SaveButton"));
        session.Run("click SaveAsButton", "type TextInput Atrium", "click ConfirmButton", "wait 3");
        Assert.Contains(saved, session.Run("show MessageLabel"));
        Assert.Equal("Atrium", Current.Asset.Name);
        Assert.Contains("text=\"Atrium\"", session.Run("show LayoutNameLabel"));
        Assert.Contains("#SaveButton", session.Run("show SaveButton"));
        Assert.Contains("text=\"Atrium\"", session.Run("click ConfirmButton", "click AssetManagerButton", "wait 1", "show AssetScrollContent"));

        // Showroom's version number before the save, so exactly one new version can be checked
        // afterwards.
        var before = int.Parse(Task.Run(() => cloud.FindAssetAsync("Showroom")).GetAwaiter().GetResult().Descriptor.AssetVersion.ToString());
        session.Run($"click {k_Showroom}", "wait 1", "click LoadLayoutButton", "wait 3");
        PlayerLoop.RunFrame(10f);
        Assert.Contains("#SaveAsButton", session.Run("show SaveAsButton"));
        session.Run("click SaveButton", "wait 3");
        Assert.Contains(saved, session.Run("show MessageLabel"));
        var after = Task.Run(() => cloud.FindAssetAsync("Showroom")).GetAwaiter().GetResult();
        // One save adds exactly one version.
        Assert.Equal((before + 1).ToString(), after.Descriptor.AssetVersion.ToString());
    }

    [Fact]
    public void RenamingAndDeletingAnAsset()
    {
        // Created outside the program with an empty JSON object, only to be renamed and deleted.
        var asset = CreateLayoutAsset("Hall", "{}");
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2");

        session.Run($"click GridItem_{asset.Descriptor.AssetId}", "wait 1", "click MenuButton", "click RenameButton", "type TextInput Lobby",
            "click ConfirmButton", "wait 2");
        Assert.Contains("text=\"Lobby\"", session.Run($"show GridItem_{asset.Descriptor.AssetId}"));

        session.Run($"click GridItem_{asset.Descriptor.AssetId}", "wait 1", "click MenuButton", "click DeleteButton", "click ConfirmButton", "wait 2");
        // The deleted item is gone, while the rest of the list still shows.
        Assert.Empty(session.Run($"show GridItem_{asset.Descriptor.AssetId}"));
        Assert.Contains("Showroom", session.Run("show AssetScrollContent"));

        // A confirmation opened by a text answer waits for its own answer.
        var answered = false;
        // A confirmation opened from inside a text-input callback must not be answered by the
        // click that confirmed the text input.
        Dialog.DisplayTextInput("Name?", "", _ =>
        {
            Dialog.DisplayConfirmation("Sure?", _ => answered = true);
            return Task.CompletedTask;
        });
        // After one ConfirmButton click the new question is shown and its callback has not run.
        Assert.Contains("text=\"Sure?\"", session.Run("click ConfirmButton", "show MessageLabel"));
        Assert.False(answered);
    }

    [Fact]
    public void SwitchingTheLanguageShowsTheDialogAndIsKeptForTheNextStart()
    {
        using (var session = new ProgramSession())
        {
            Assert.Contains("The language will change", session.Run("click LocaleButton", "show MessageLabel"));
            // The locale button reads English after the switch.
            Assert.Contains("label=\"English\"", session.Run("show LocaleButton"));
        }

        // Keeps PlayerPrefs so the second session starts with the language chosen in the first,
        // seen here in the English panel title.
        using var next = new ProgramSession(keepPlayerPrefs: true);
        Assert.Contains("text=\"Asset Manager\"", next.Run("click LoginButton", "wait 2", "show PanelTitle"));
    }

    [Fact]
    public void DownloadingADatasetsFilesReportsProgressAndKeepsInsideTheFolder()
    {
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2");
        // A fresh temp folder per run, so earlier downloads cannot satisfy the checks.
        var folder = Directory.CreateTempSubdirectory("download").FullName;
        var files = new List<IFile>();
        var progress = new List<string>();
        Assets.onFilesForDatasetLoaded += files.AddRange;
        Assets.onDownloadProgressChanged += (_, file) => progress.Add(file);

        // Asks for the Streamable dataset's file list; the event above collects it.
        Assets.onRequestFileFromDataset(Task.Run(() => cloud.GetDatasetAsync("Streamable")).GetAwaiter().GetResult());
        // Runs the player loop until the file list arrives or the limit of 10 is reached.
        Assert.True(PlayerLoop.RunUntil(() => files.Count > 0, 10));
        // A file whose path leads out of the folder is put first; it must not be written, as the
        // last assertion checks.
        files.Insert(0, new OutsideFile(files[0]));
        // A longer file already there is replaced, not overwritten in part.
        File.WriteAllText(Path.Combine(folder, "tileset.json"), new string(' ', 100000));
        Assets.onRequestDownloadFile(files, folder);
        var expected = new[] { "tileset.json", "tiles/0.glb", "tiles/1.glb", "tiles/root.glb" };
        // Every expected file, including those in the tiles subfolder, must appear under the
        // folder.
        Assert.True(PlayerLoop.RunUntil(() => expected.All(f => File.Exists(Path.Combine(folder, f))), 10));
        // The shorter download must replace the 100000-byte file, not write over its start and
        // leave its tail.
        Assert.True(PlayerLoop.RunUntil(() => new FileInfo(Path.Combine(folder, "tileset.json")).Length < 100000, 10));

        // Progress events carry each file's relative path.
        Assert.Contains("tiles/0.glb", progress);
        Assert.False(File.Exists(Path.Combine(folder, "../outside.glb")));
    }

    [Fact]
    public void ALayoutOfAnotherOrganizationIsRefused()
    {
        // The layout's OrganizationID differs from the signed-in organization.
        var asset = CreateLayoutAsset("Foreign", "{\"Name\":\"Foreign\",\"OrganizationID\":\"999\"}");
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2");

        session.Run($"click GridItem_{asset.Descriptor.AssetId}", "wait 1", "click LoadLayoutButton", "wait 2");

        Assert.Null(Current);
        // A refused load creates no layout and leaves the app in the Main state.
        Assert.Equal(AppStateService.AppState.Main, ProjectContext.Instance.AppStateService.CurrentAppState);
    }

    [Fact]
    public void ASaveWhileAnotherRunsIsRefused()
    {
        using var session = new ProgramSession();
        session.Run("click GuestButton", "wait 2", "click All Collections", "wait 1", $"click {k_Showroom}", "wait 1", "click LoadLayoutButton", "wait 3");
        PlayerLoop.RunFrame(10f);

        // The second save is started while the first is still running.
        var first = Assets.SaveLayout(Current);
        var second = Assets.SaveLayout(Current);

        // The second save returns false, while the first still completes and returns true.
        Assert.False(ProgramSession.Wait(second));
        Assert.True(ProgramSession.Wait(first));
    }

    [Fact]
    public void ASaveThatFailsShowsTheErrorAndEndsItsProgress()
    {
        // Copies the sample data's Showroom.json, so the new Annex asset loads as a full layout.
        var showroom = File.ReadAllText(Directory.GetFiles(Path.Combine(CloudServiceFixture.RepositoryRoot, "stubs/CloudService/data/files"), "Showroom.json", SearchOption.AllDirectories).Single());
        var asset = CreateLayoutAsset("Annex", showroom);
        using var session = new ProgramSession();
        session.Run("click LoginButton", "wait 2", $"click GridItem_{asset.Descriptor.AssetId}", "wait 1", "click LoadLayoutButton", "wait 3");
        PlayerLoop.RunFrame(10f);

        // The layout's asset is deleted, then the layout is saved.
        session.Run("click AssetManagerButton", $"click GridItem_{asset.Descriptor.AssetId}", "wait 1", "click MenuButton", "click DeleteButton", "click ConfirmButton", "wait 2");
        // The save now targets an asset that no longer exists.
        session.Run("click AssetManagerButton", "click SaveButton", "wait 3");

        Assert.Contains("Error occured", session.Run("show MessageLabel"));
        // The failed save still ends its progress.
        Assert.False(ProgressManager.IsBusy);
    }

    /// <summary>A file whose path leads out of the download folder.</summary>
    sealed class OutsideFile(IFile file) : IFile
    {
        /// <summary>
        /// Only the path is changed, to lead out of the download folder; each other member passes
        /// through to the wrapped file.
        /// </summary>
        public FileDescriptor Descriptor => new(file.Descriptor.DatasetDescriptor, "../outside.glb");
        public IAsyncEnumerable<IDataset> GetLinkedDatasetsAsync(Range range, CancellationToken cancellationToken) => file.GetLinkedDatasetsAsync(range, cancellationToken);
        public Task<Uri> GetDownloadUrlAsync(CancellationToken cancellationToken = default) => file.GetDownloadUrlAsync(cancellationToken);
        public Task DownloadAsync(Stream targetStream, IProgress<HttpProgress> progress, CancellationToken cancellationToken) => file.DownloadAsync(targetStream, progress, cancellationToken);
    }
}
