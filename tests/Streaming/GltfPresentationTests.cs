/*
 * Builds a small GLB in memory and passes it through the glTF content loader, the default
 * presenter, the command interface of the presenter node and the GLTFast-based GeometryObject.
 * Each test feeds the bytes through BytesResponse, a response that always succeeds and hands back
 * the array it was given. CreateLoader adds a resource root to the shared Resources.Roots list
 * once, then builds a loader with the current default material factory. CreateGlb writes the JSON
 * and binary chunks, padding each to four bytes, and can mark extensions as required so the tests
 * can check that they are rejected.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.GltfLoader;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using UnityEngine;

namespace Tests.Streaming;

[Collection("Engine")]
public sealed class GltfPresentationTests
{
    /// <summary>A 2x1 PNG whose red channel holds feature indices 0 and 1.</summary>
    const string k_IndexPng = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAAD0lEQVR4nGNgYGD4zwjEAAYHAgAHeyT3AAAAAElFTkSuQmCC";

    /// <summary>
    /// The two ids the loader is expected to read from the 32 bytes 0 to 31 that CreateGlb writes
    /// for accessor 3.
    /// </summary>
    static readonly InstanceId k_First = new("00010203-0405-0607-0809-0a0b0c0d0e0f");
    static readonly InstanceId k_Second = new("10111213-1415-1617-1819-1a1b1c1d1e1f");

    /// <summary>
    /// Always reports success with no error, returns the same byte array each time, and gives the
    /// GLB content type. Dispose does nothing.
    /// </summary>
    sealed class BytesResponse : IResourceResponse
    {
        readonly byte[] m_Bytes;
        public BytesResponse(byte[] bytes) => m_Bytes = bytes;
        public string Error => null;
        public bool IsSuccessStatusCode => true;
        public Task<byte[]> GetContentAsByteAsync() => Task.FromResult(m_Bytes);
        public Task<string> GetContentAsStringAsync() => Task.FromResult(Encoding.UTF8.GetString(m_Bytes));
        public string GetContentType() => "model/gltf-binary";
        public void Dispose() { }
    }

    [Fact]
    public async Task LoaderBuildsRenderTreeWithMeshesMaterialsAndInstanceIds()
    {
        PlayerLoop.Reset();
        var model = ModelStreamId.Create();
        var loader = CreateLoader(model);

        // The base URI is a folder; the GLB carries all of its data, so nothing else is read from
        // it.
        var root = await loader.LoadAsync(new BytesResponse(CreateGlb()), new Uri("file:///tiles/"), default);

        // The loaded root is not renderable; its single child is the scene's one top-level node.
        Assert.False(root.IsRenderable);
        var first = Assert.Single(root.Children);
        Assert.Equal("First", first.Name);
        // glTF is right-handed: x is negated on the way in.
        Assert.Equal(new Unity.Mathematics.double3(-1, 2, 3), first.Transform.c3.xyz);
        // Vertex 1 is stored as (1, 0, 0), so with x negated it reads (-1, 0, 0).
        Assert.Equal(new Vector3(-1, 0, 0), first.Mesh.vertices[1]);
        // The buffer stores the indices as 0, 1, 2; the loader returns them as 0, 2, 1.
        Assert.Equal(new[] { 0, 2, 1 }, first.Mesh.triangles);
        // UV 1 is stored as (1, 1) in the second float block.
        Assert.Equal(new Vector2(1, 1), first.Mesh.uv[1]);
        var material = Assert.IsType<SimpleMaterial>(Assert.Single(first.Materials).Material);
        // Red base colour and roughness 0.25 come from the material's factors; alphaMode MASK is
        // expected to give the cutout render type.
        Assert.Equal(new Color(1, 0, 0, 1), material.UnityMaterial.GetColor("_BaseColor"));
        Assert.Equal(0.25f, material.UnityMaterial.GetFloat("_Roughness"));
        Assert.Equal("TransparentCutout", material.UnityMaterial.GetTag("RenderType", false));
        // Single-sided: back faces are culled and normals keep their sign.
        Assert.Equal(1, material.UnityMaterial.GetFloat("_DoubleSidedNormalMode"));
        Assert.Equal(new Vector4(1, 1, -1, 0), material.UnityMaterial.GetVector("_DoubleSidedConstants"));

        // Ids are listed in table order, matching the feature indices in the index texture.
        Assert.Equal(new[] { k_First, k_Second }, first.UnityIdData.InstanceIds);
        // Point filtering keeps feature indices from being blended between pixels.
        Assert.Equal(FilterMode.Point, first.UnityIdData.IndexTexture.filterMode);
        // Pixel 1 holds feature index 1 in red.
        Assert.Equal(new Color32(1, 0, 0, 255), first.UnityIdData.IndexTexture.GetPixels32()[1]);

        var second = Assert.Single(first.Children);
        Assert.Equal("Second", second.Name);
        // The light sits on a child of Second's render data, not on Second itself.
        Assert.True(Assert.Single(second.Children).Metadata.TryGetPunctualLightData(out var light));
        Assert.Equal(LightType.Spot, light.Type);
        // Both glTF meshes use the same accessors, yet each node gets its own Mesh.
        Assert.NotSame(first.Mesh, second.Mesh);
        // Second's primitive has no id extensions, so it has no id data, and with no material it
        // gets the default white.
        Assert.Null(second.UnityIdData);
        Assert.Equal(Color.white, second.Materials[0].Material.UnityMaterial.GetColor("_BaseColor"));

        // Unloading queues the mesh and material for destruction; the frame finishes it, and
        // Unity's == then reports them as null.
        await loader.UnloadAsync(root, default);
        PlayerLoop.RunFrame();
        Assert.True(first.Mesh == null);
        Assert.True(material.UnityMaterial == null);
    }

    [Fact]
    public async Task PresenterShowsHidesAndPoolsTheTreeAsGameObjects()
    {
        PlayerLoop.Reset();
        var model = ModelStreamId.Create();
        var loader = CreateLoader(model);
        var root = await loader.LoadAsync(new BytesResponse(CreateGlb()), new Uri("file:///tiles/"), default);
        // Layer 3 is passed here and checked on the created GameObjects.
        using var presenter = new DefaultPresenterNode(new DefaultPresenter(), 3, new DataSourceCollection());
        presenter.CreateRoot(new ModelSource(model, null, null, LightingType.Default, default, 1f));

        presenter.CreatePresenterObject(root);
        var first = Find("First");
        var second = Find("Second");
        Assert.Same(root.Children[0].Mesh, first.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(root.Children[0].Materials[0].Material.UnityMaterial, first.GetComponent<MeshRenderer>().sharedMaterial);
        // First sits under its parent, then under an object named after the model, then under the
        // in-use container.
        Assert.Equal(model.ToString(), first.transform.parent.parent.name);
        Assert.Equal(DefaultPresenter.InUseGameObjects, first.transform.parent.parent.parent.name);
        Assert.Equal(3, second.layer);
        Assert.Equal(new Vector3(-1, 2, 3), first.transform.localPosition);
        // Objects are created inactive and only become active in the hierarchy once the tree is
        // shown.
        Assert.False(second.activeInHierarchy);
        // Intensity 2 comes from the glTF spot light; the search includes the inactive light.
        Assert.Equal(2, second.GetComponentInChildren<Light>(true).intensity);

        presenter.ChangeVisibility(new List<RenderObjectTransition> { new(root, true) });
        Assert.True(second.activeInHierarchy);
        presenter.ChangeVisibility(new List<RenderObjectTransition> { new(root, false) });
        Assert.False(second.activeInHierarchy);

        // Destroying returns the objects to the pool during the next upkeep: they are moved under
        // the available container, renamed, and their mesh is cleared.
        presenter.DestroyPresenterObject(root);
        presenter.MainThreadUpKeep();
        Assert.Equal(DefaultPresenter.AvailableGameObjects, second.transform.parent.name);
        Assert.Equal("Available", second.name);
        Assert.Null(second.GetComponent<MeshFilter>().sharedMesh);

        // The pooled GameObjects are handed out again for the next tree.
        presenter.CreatePresenterObject(await loader.LoadAsync(new BytesResponse(CreateGlb()), new Uri("file:///tiles/"), default));
        // Find requires exactly one object named "Second"; it must be one of the pooled objects,
        // not a new one.
        Assert.Contains(Find("Second"), new[] { first, second });
        // A destroyed tree is forgotten, so the same render data can be created again.
        presenter.CreatePresenterObject(root);
    }

    [Fact]
    public async Task ADisposedCommandObjectIsForgotten()
    {
        PlayerLoop.Reset();
        var model = ModelStreamId.Create();
        var root = await CreateLoader(model).LoadAsync(new BytesResponse(CreateGlb()), new Uri("file:///tiles/"), default);
        var sources = new DataSourceCollection();
        using var presenter = new CommandPresenterNode(sources);
        // The source is added after the presenter is built; the presenter uses the same
        // collection.
        sources.Add(model, new ModelSource(model, null, null, LightingType.Default, default, 1f));
        var shown = new List<bool>();
        presenter.VisibilityUpdated += (_, visible) => shown.Add(visible);
        var id = new RenderObjectId(1);

        // Allocate, free, show, allocate: the show targets an id that was already freed, and none
        // of these steps may raise VisibilityUpdated.
        presenter.Allocate(id, root);
        presenter.Free(id);
        presenter.Show(id, true);
        presenter.Allocate(id, root);

        Assert.Empty(shown);
    }

    /// <summary>Sends the presenter its commands directly.</summary>
    sealed class CommandPresenterNode(DataSourceCollection sources) : DefaultPresenterNode(new DefaultPresenter(), 0, sources)
    {
        /// <summary>
        /// Exposes the node's protected commands so the test can send them in a chosen order.
        /// </summary>
        public void Allocate(RenderObjectId id, RenderObjectData data) => CmdAllocate(id, data);
        public void Free(RenderObjectId id) => CmdDispose(id);
        public void Show(RenderObjectId id, bool visible) => CmdUpdateVisibility(id, visible);
    }

    [Fact]
    public async Task GeometryObjectInstantiatesTheGlbAsGameObjects()
    {
        PlayerLoop.Reset();
        var gltf = new GLTFast.GltfImport();
        // GLTFast reads the same GLB before it is wrapped in a GeometryObject named "model.glb".
        Assert.True(await gltf.LoadGltfBinary(CreateGlb()));
        using var geometry = new GeometryObject(gltf, "model.glb");

        // A cancelled instantiation leaves no root behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => geometry.InstantiateAsync(Unity.Mathematics.double4x4.identity, new CancellationToken(true)));
        PlayerLoop.RunFrame();
        Assert.DoesNotContain(PlayerLoop.GetRootGameObjects(), go => go.name == "model.glb");
        var root = await geometry.InstantiateAsync(Unity.Mathematics.double4x4.identity, default);

        var first = root.transform.GetChild(0);
        Assert.Equal("First", first.name);
        // World position: the GLB translation with x negated.
        Assert.Equal(new Vector3(-1, 2, 3), first.position);
        Assert.Equal(new Color(1, 0, 0, 1), first.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));
        var second = first.GetChild(0);
        // Three vertices, from the single triangle.
        Assert.Equal(3, second.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        Assert.Equal(LightType.Spot, second.GetComponentInChildren<Light>(true).type);
    }

    [Fact]
    public async Task LoaderRejectsContentThatIsNotGltf()
    {
        var loader = CreateLoader(ModelStreamId.Create());

        // Bytes without the GLB header are rejected with InvalidDataException rather than loaded.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            loader.LoadAsync(new BytesResponse(Encoding.UTF8.GetBytes("not a model")), new Uri("file:///tiles/"), default));
    }

    [Fact]
    public async Task RequiredExtensionsLoadOnlyWhenTheImporterOrAnAddOnHandlesThem()
    {
        var loader = CreateLoader(ModelStreamId.Create());

        // Both required extensions are handled, so the load succeeds and the first child keeps its
        // id data.
        var root = await loader.LoadAsync(new BytesResponse(CreateGlb("EXT_mesh_features", "UNITY_ids")), new Uri("file:///tiles/"), default);
        Assert.NotNull(root.Children[0].UnityIdData);
        // A required extension that nothing handles fails the whole load.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            loader.LoadAsync(new BytesResponse(CreateGlb("EXT_unknown")), new Uri("file:///tiles/"), default));
    }

    static GltfContentLoader CreateLoader(ModelStreamId model)
    {
        // A folder four levels above the test output directory is used as a resource root.
        var resources = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../003_UnityCloudDataStreaming"));
        // Roots is shared across tests, so the folder is added only the first time.
        if (!Resources.Roots.Contains(resources))
        {
            Resources.Roots.Add(resources);
        }

        return new GltfContentLoader(model, StreamingMaterialFactory.GetCurrentDefaultMaterialFactory(), null,
            LightingType.Default, new StreamingTextureSettings(false, FilterMode.Bilinear, 1));
    }

    /// <summary>
    /// Searches every root including inactive children; Single throws if the name matches none or
    /// several.
    /// </summary>
    static GameObject Find(string name) => PlayerLoop.GetRootGameObjects()
        .SelectMany(go => go.GetComponentsInChildren<Transform>(true))
        .Single(t => t.name == name).gameObject;

    /// <summary>
    /// A GLB with two nodes ("First" at (1, 2, 3), "Second" below it), each drawing its own copy of
    /// one triangle: the first with a red alpha-clipped material, a feature-ID texture and an id
    /// table of two GUIDs, the second with the default material and a spot light.
    /// </summary>
    static byte[] CreateGlb(params string[] extensionsRequired)
    {
        var png = Convert.FromBase64String(k_IndexPng);
        var bin = new List<byte>();
        // Nine floats for three positions (36 bytes, offset 0), then six floats for three UVs (24
        // bytes, offset 36).
        foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 0 })
        {
            bin.AddRange(BitConverter.GetBytes(f));
        }

        // Three 16-bit indices (6 bytes at offset 60) plus two zero bytes, so the next view starts
        // at 68.
        bin.AddRange(new byte[] { 0, 0, 1, 0, 2, 0, 0, 0 });
        // 32 bytes at offset 68 for accessor 3; the PNG then starts at 68 + 32 = 100.
        bin.AddRange(Enumerable.Range(0, 32).Select(i => (byte)i));
        bin.AddRange(png);
        // The binary chunk length must be a multiple of four.
        while (bin.Count % 4 != 0)
        {
            bin.Add(0);
        }

        // Both fields refer to the first entry: feature id set 0 and id table 0.
        var unityIds = new JObject { ["featureIds"] = 0, ["ids"] = 0 };
        // Two features with null id 255, read from texture 0 on texture coordinate set 0, channel
        // 0.
        var features = JObject.Parse("{'featureIds':[{'featureCount':2,'nullFeatureId':255,'texture':{'index':0,'texCoord':0,'channels':[0]}}]}");
        var json = new JObject
        {
            ["asset"] = new JObject { ["version"] = "2.0", ["generator"] = "tests" },
            ["extensionsUsed"] = new JArray("UNITY_ids", "EXT_mesh_features", "KHR_lights_punctual"),
            ["extensions"] = JObject.Parse("{'UNITY_ids':{'tables':[{'ids':3}]},'KHR_lights_punctual':{'lights':[{'type':'spot','intensity':2,'spot':{'outerConeAngle':0.5}}]}}"),
            ["scene"] = 0,
            ["scenes"] = JArray.Parse("[{'nodes':[0]}]"),
            ["nodes"] = JArray.Parse("[{'name':'First','mesh':0,'translation':[1,2,3],'children':[1]},{'name':'Second','mesh':1,'extensions':{'KHR_lights_punctual':{'light':0}}}]"),
            ["meshes"] = new JArray(
                new JObject { ["primitives"] = new JArray(new JObject
                {
                    ["attributes"] = JObject.Parse("{'POSITION':0,'TEXCOORD_0':1}"), ["indices"] = 2, ["material"] = 0,
                    ["extensions"] = new JObject { ["UNITY_ids"] = unityIds, ["EXT_mesh_features"] = features },
                }) },
                JObject.Parse("{'primitives':[{'attributes':{'POSITION':0,'TEXCOORD_0':1},'indices':2}]}")),
            ["materials"] = JArray.Parse("[{'pbrMetallicRoughness':{'baseColorFactor':[1,0,0,1],'metallicFactor':0.5,'roughnessFactor':0.25},'alphaMode':'MASK'}]"),
            ["textures"] = JArray.Parse("[{'source':0,'sampler':0}]"),
            ["samplers"] = JArray.Parse("[{'magFilter':9728,'minFilter':9728}]"),
            ["images"] = JArray.Parse("[{'bufferView':4,'mimeType':'image/png'}]"),
            ["accessors"] = JArray.Parse("[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3','min':[0,0,0],'max':[1,1,0]}," +
                "{'bufferView':1,'componentType':5126,'count':3,'type':'VEC2'},{'bufferView':2,'componentType':5123,'count':3,'type':'SCALAR'}," +
                "{'bufferView':3,'componentType':5121,'count':32,'type':'SCALAR'}]"),
            ["bufferViews"] = JArray.Parse($"[{{'buffer':0,'byteOffset':0,'byteLength':36}},{{'buffer':0,'byteOffset':36,'byteLength':24}}," +
                $"{{'buffer':0,'byteOffset':60,'byteLength':6}},{{'buffer':0,'byteOffset':68,'byteLength':32}},{{'buffer':0,'byteOffset':100,'byteLength':{png.Length}}}]"),
            ["buffers"] = new JArray(new JObject { ["byteLength"] = bin.Count }),
        };

        // extensionsRequired is written only when asked for, so the plain GLB has no required
        // extensions.
        if (extensionsRequired.Length > 0)
        {
            json["extensionsRequired"] = new JArray(extensionsRequired);
        }

        var jsonBytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)).ToList();
        // The JSON chunk is padded with spaces to four bytes.
        while (jsonBytes.Count % 4 != 0)
        {
            jsonBytes.Add((byte)' ');
        }

        var glb = new List<byte>();
        glb.AddRange(Encoding.ASCII.GetBytes("glTF"));
        // Header: magic, container version 2, then total length.
        glb.AddRange(BitConverter.GetBytes(2));
        // Total length: 12 header bytes plus an 8-byte header for each chunk, plus both chunk
        // bodies.
        glb.AddRange(BitConverter.GetBytes(12 + 8 + jsonBytes.Count + 8 + bin.Count));
        glb.AddRange(BitConverter.GetBytes(jsonBytes.Count));
        glb.AddRange(Encoding.ASCII.GetBytes("JSON"));
        glb.AddRange(jsonBytes);
        glb.AddRange(BitConverter.GetBytes(bin.Count));
        glb.AddRange(new byte[] { 0x42, 0x49, 0x4E, 0x00 });
        glb.AddRange(bin);
        return glb.ToArray();
    }
}
