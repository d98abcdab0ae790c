// Stand-in for glTFast's importer: reads glTF and GLB with SharpGLTF into engine meshes, textures and materials, and builds scenes through the instantiator the caller passes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Addons;
using GLTFast.Loading;
using GLTFast.Materials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpGLTF.Schema2;
using Unity.Collections;
using UnityEngine;
using SchemaRoot = GLTFast.Newtonsoft.Schema.Root;
using SchemaLight = GLTFast.Schema.LightPunctual;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Texture2D = UnityEngine.Texture2D;

namespace GLTFast
{
    /// <summary>
    /// One glTF asset: loaded once from bytes, then instantiated any number of times.
    /// <para>
    /// glTF is right-handed and the engine left-handed: every position, normal and node translation
    /// comes in with x negated, so a glTF point (x, y, z) is the engine point (-x, y, z), and rotations
    /// are mirrored to match; triangles are rewound so their front faces stay in front. Texture
    /// coordinates are flipped vertically (v becomes 1 - v) and images are stored bottom row first,
    /// so a texture is sampled where the glTF samples it. glTF lights shine along -z; the instantiators
    /// turn them to the engine's +z.
    /// </para>
    /// <para>
    /// Each glTF mesh becomes one engine mesh whose sub-mesh i is primitive i, drawn with material i of
    /// its <see cref="MeshResult"/>.
    /// </para>
    /// </summary>
    public abstract class GltfImportBase : IDisposable
    {
        /// <summary>Extensions the importer reads itself; other required ones need an add-on.</summary>
        static readonly HashSet<string> k_NativeExtensions = new HashSet<string>
        {
            "KHR_lights_punctual",
            "KHR_materials_unlit",
            "KHR_materials_volume",
            "KHR_mesh_quantization",
            "KHR_texture_transform",
        };

        const string k_MainFileName = "main";

        readonly IDownloadProvider m_DownloadProvider;
        readonly IDeferAgent m_DeferAgent;
        readonly IMaterialGenerator m_MaterialGenerator;
        readonly ICodeLogger m_Logger;
        readonly List<ImportAddonInstance> m_AddonInstances = new List<ImportAddonInstance>();

        ModelRoot m_Model;
        Texture2D[] m_Textures = Array.Empty<Texture2D>();
        Material[] m_Materials = Array.Empty<Material>();
        Material m_DefaultMaterial;
        MeshResult[] m_MeshResults = Array.Empty<MeshResult>();
        bool m_Disposed;

        protected GltfImportBase(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null,
            IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
            m_DownloadProvider = downloadProvider ?? new DefaultDownloadProvider();
            m_DeferAgent = deferAgent;
            m_MaterialGenerator = materialGenerator ?? new DefaultMaterialGenerator();
            m_Logger = logger;
        }

        /// <summary>
        /// Raised once per glTF mesh when its engine mesh is made, with the mesh result's index, the
        /// glTF mesh index and the primitive indices it holds.
        /// </summary>
        public event Action<int, int, int[]> MeshResultAssigned;

        /// <summary>
        /// Raised when the buffers are read and before meshes are made, so add-ons can read accessors
        /// through <see cref="GetAccessorData"/>.
        /// </summary>
        public event Action LoadAccessorDataEvent;

        public bool LoadingDone { get; private set; }

        public bool LoadingError { get; private set; }

        /// <summary>The glTF JSON read with Newtonsoft, extensions kept raw.</summary>
        internal SchemaRoot SourceRoot { get; private set; }

        public int TextureCount => m_Textures.Length;

        public int MaterialCount => m_Materials.Length;

        /// <summary>
        /// Loads a GLB. <paramref name="uri"/> is where it came from, against which external buffers
        /// and images resolve.
        /// </summary>
        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null, ImportSettings importSettings = null,
            CancellationToken cancellationToken = default)
        {
            if (!IsGlb(bytes))
            {
                Fail("The data is not a binary glTF (GLB).");
                return Task.FromResult(false);
            }

            return LoadAsync(bytes, uri, importSettings, cancellationToken);
        }

        /// <summary>Loads glTF JSON; external buffers and images resolve against <paramref name="uri"/>.</summary>
        public Task<bool> LoadGltfJson(string json, Uri uri = null, ImportSettings importSettings = null,
            CancellationToken cancellationToken = default)
        {
            return LoadAsync(System.Text.Encoding.UTF8.GetBytes(json ?? string.Empty), uri, importSettings, cancellationToken);
        }

        /// <summary>Loads a GLB or glTF JSON, whichever <paramref name="data"/> holds.</summary>
        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null,
            CancellationToken cancellationToken = default)
        {
            return LoadAsync(data, uri, importSettings, cancellationToken);
        }

        /// <summary>Registers an add-on's state for this import; one instance per type.</summary>
        public void AddImportAddonInstance<T>(T importInstance) where T : ImportAddonInstance
        {
            m_AddonInstances.RemoveAll(instance => instance is T);
            m_AddonInstances.Add(importInstance);
        }

        /// <summary>The registered add-on state of type <typeparamref name="T"/>, or null.</summary>
        public T GetImportAddonInstance<T>() where T : ImportAddonInstance
        {
            return m_AddonInstances.OfType<T>().FirstOrDefault();
        }

        /// <summary>The engine texture made for glTF texture <paramref name="index"/>, or null.</summary>
        public Texture2D GetTexture(int index = 0)
        {
            return index >= 0 && index < m_Textures.Length ? m_Textures[index] : null;
        }

        /// <summary>The engine material made for glTF material <paramref name="index"/>, or null.</summary>
        public Material GetMaterial(int index = 0)
        {
            return index >= 0 && index < m_Materials.Length ? m_Materials[index] : null;
        }

        /// <summary>The material of primitives that name none.</summary>
        public Material GetDefaultMaterial()
        {
            return m_DefaultMaterial ??= m_MaterialGenerator.GetDefaultMaterial();
        }

        /// <summary>
        /// The bytes of accessor <paramref name="accessorIndex"/>, its elements packed one after the
        /// other.
        /// </summary>
        public NativeSlice<byte> GetAccessorData(int accessorIndex)
        {
            var accessor = m_Model.LogicalAccessors[accessorIndex];
            var view = accessor.SourceBufferView;
            var elementSize = accessor.Format.ByteSize;
            var bytes = new byte[accessor.Count * elementSize];
            var stride = view.ByteStride > 0 ? view.ByteStride : elementSize;
            var content = view.Content;
            for (var i = 0; i < accessor.Count; i++)
            {
                Array.Copy(content.Array, content.Offset + accessor.ByteOffset + i * stride, bytes, i * elementSize, elementSize);
            }

            return new NativeArray<byte>(bytes, Allocator.Persistent);
        }

        /// <summary>
        /// Builds the default scene (else the first, else every node without a parent) through
        /// <paramref name="instantiator"/>, after handing it to each add-on. False when nothing is
        /// loaded or the token is cancelled.
        /// </summary>
        public Task<bool> InstantiateMainSceneAsync(IInstantiator instantiator, CancellationToken cancellationToken = default)
        {
            if (m_Model == null || m_Disposed || cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(false);
            }

            foreach (var addon in m_AddonInstances.ToArray())
            {
                addon.Inject(instantiator);
            }

            var scene = m_Model.DefaultScene ?? m_Model.LogicalScenes.FirstOrDefault();
            var roots = scene != null
                ? scene.VisualChildren.ToArray()
                : m_Model.LogicalNodes.Where(node => node.VisualParent == null).ToArray();
            var rootIndices = roots.Select(node => (uint)node.LogicalIndex).ToArray();

            instantiator.BeginScene(scene?.Name, rootIndices);
            foreach (var root in roots)
            {
                InstantiateNode(instantiator, root, null);
            }

            instantiator.EndScene(rootIndices);
            return Task.FromResult(true);
        }

        /// <summary>Destroys the meshes, textures and materials made, and disposes the add-ons.</summary>
        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }

            m_Disposed = true;
            foreach (var result in m_MeshResults)
            {
                DestroyAsset(result.mesh);
            }

            foreach (var texture in m_Textures)
            {
                DestroyAsset(texture);
            }

            foreach (var material in m_Materials)
            {
                DestroyAsset(material);
            }

            DestroyAsset(m_DefaultMaterial);
            foreach (var addon in m_AddonInstances)
            {
                addon.Dispose();
            }

            m_AddonInstances.Clear();
            m_MeshResults = Array.Empty<MeshResult>();
            m_Textures = Array.Empty<Texture2D>();
            m_Materials = Array.Empty<Material>();
            m_Model = null;
        }

        static void DestroyAsset(UnityEngine.Object asset)
        {
            if (asset != null)
            {
                UnityEngine.Object.Destroy(asset);
            }
        }

        static bool IsGlb(byte[] data)
        {
            return data != null && data.Length >= 12 && data[0] == 0x67 && data[1] == 0x6C && data[2] == 0x54 && data[3] == 0x46;
        }

        void Fail(string message)
        {
            LoadingError = true;
            if (m_Logger != null)
            {
                m_Logger.Error(message);
            }
            else
            {
                Debug.LogError(message);
            }
        }

        async Task<bool> LoadAsync(byte[] data, Uri uri, ImportSettings importSettings, CancellationToken cancellationToken)
        {
            if (data == null || data.Length == 0)
            {
                Fail("No glTF data to load.");
                return false;
            }

            importSettings ??= new ImportSettings();
            try
            {
                var json = ReadContext.ReadJson(new MemoryStream(data));
                SourceRoot = JsonConvert.DeserializeObject<SchemaRoot>(json) ?? new SchemaRoot();

                var unsupported = (SourceRoot.extensionsRequired ?? Array.Empty<string>())
                    .Where(name => !k_NativeExtensions.Contains(name) && !m_AddonInstances.Any(addon => addon.SupportsGltfExtension(name)))
                    .ToArray();
                if (unsupported.Length > 0)
                {
                    Fail($"glTF requires unsupported extensions: {string.Join(", ", unsupported)}");
                    return false;
                }

                var satellites = await DownloadSatellitesAsync(json, uri, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                var context = ReadContext.Create(name => name == k_MainFileName
                    ? new ArraySegment<byte>(data)
                    : satellites.TryGetValue(name, out var bytes)
                        ? new ArraySegment<byte>(bytes)
                        : throw new FileNotFoundException($"glTF file '{name}' was not fetched."));
                context.Validation = SharpGLTF.Validation.ValidationMode.Skip;
                // The required extensions were checked above; SharpGLTF would refuse those only an
                // add-on reads.
                context.JsonPreprocessor = WithoutRequiredExtensions;
                m_Model = context.ReadSchema2(k_MainFileName);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Fail($"Unable to read glTF{(uri != null ? $" {uri}" : string.Empty)}: {e.Message}");
                return false;
            }

            LoadAccessorDataEvent?.Invoke();

            m_Textures = m_Model.LogicalTextures.Select(texture => LoadTexture(texture, importSettings)).ToArray();
            m_Materials = SourceRoot.materials.Select(material => m_MaterialGenerator.GenerateMaterial(material, GetTexture)).ToArray();

            m_MeshResults = new MeshResult[m_Model.LogicalMeshes.Count];
            for (var meshIndex = 0; meshIndex < m_MeshResults.Length; meshIndex++)
            {
                if (m_DeferAgent != null)
                {
                    await m_DeferAgent.BreakPoint();
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                m_MeshResults[meshIndex] = BuildMesh(m_Model.LogicalMeshes[meshIndex]);
                MeshResultAssigned?.Invoke(meshIndex, meshIndex, m_MeshResults[meshIndex].primitiveIndices);
            }

            LoadingDone = true;
            return true;
        }

        static string WithoutRequiredExtensions(string json)
        {
            var document = JObject.Parse(json);
            return document.Remove("extensionsRequired") ? document.ToString(Formatting.None) : json;
        }

        /// <summary>Fetches every buffer and image the JSON refers to by a URI other than a data URI.</summary>
        async Task<Dictionary<string, byte[]>> DownloadSatellitesAsync(string json, Uri uri, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, byte[]>();
            var document = JObject.Parse(json);
            var references = new[] { "buffers", "images" }
                .SelectMany(section => document[section] as JArray ?? new JArray())
                .Select(item => (string)item["uri"])
                .Where(reference => !string.IsNullOrEmpty(reference) && !reference.StartsWith("data:", StringComparison.Ordinal))
                .Distinct();

            foreach (var reference in references)
            {
                if (uri == null)
                {
                    throw new InvalidOperationException($"'{reference}' cannot be resolved without the glTF's URI.");
                }

                result[reference] = await m_DownloadProvider.RequestAsync(new Uri(uri, reference), cancellationToken);
            }

            return result;
        }

        Texture2D LoadTexture(SharpGLTF.Schema2.Texture texture, ImportSettings importSettings)
        {
            var image = texture.PrimaryImage;
            if (image == null)
            {
                return null;
            }

            // LoadImage keeps the bottom row first, as the engine does.
            var result = new Texture2D(2, 2, TextureFormat.RGBA32, importSettings.GenerateMipMaps)
            {
                name = image.Name ?? texture.Name ?? $"Texture-{texture.LogicalIndex}",
            };
            if (!result.LoadImage(image.Content.Content.ToArray()))
            {
                Debug.LogWarning($"glTF image {image.LogicalIndex} cannot be decoded.");
                UnityEngine.Object.Destroy(result);
                return null;
            }

            var sampler = texture.Sampler;
            result.wrapMode = sampler?.WrapS switch
            {
                SharpGLTF.Schema2.TextureWrapMode.CLAMP_TO_EDGE => UnityEngine.TextureWrapMode.Clamp,
                SharpGLTF.Schema2.TextureWrapMode.MIRRORED_REPEAT => UnityEngine.TextureWrapMode.Mirror,
                _ => UnityEngine.TextureWrapMode.Repeat,
            };
            result.filterMode = sampler?.MagFilter switch
            {
                TextureInterpolationFilter.NEAREST => FilterMode.Point,
                TextureInterpolationFilter.LINEAR => FilterMode.Bilinear,
                _ => importSettings.DefaultFilterMode,
            };
            return result;
        }

        MeshResult BuildMesh(SharpGLTF.Schema2.Mesh source)
        {
            var primitives = source.Primitives;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv0 = new List<Vector2>();
            var uv1 = new List<Vector2>();
            var hasUv1 = false;
            var missingNormals = false;
            var indices = new int[primitives.Count][];
            var topologies = new MeshTopology[primitives.Count];
            var materialIndices = new int[primitives.Count];

            for (var p = 0; p < primitives.Count; p++)
            {
                var primitive = primitives[p];
                var baseVertex = vertices.Count;
                var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
                var count = positions?.Count ?? 0;
                for (var i = 0; i < count; i++)
                {
                    vertices.Add(new Vector3(-positions[i].X, positions[i].Y, positions[i].Z));
                }

                var sourceNormals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
                missingNormals |= sourceNormals == null && count > 0;
                for (var i = 0; i < count; i++)
                {
                    normals.Add(sourceNormals != null ? new Vector3(-sourceNormals[i].X, sourceNormals[i].Y, sourceNormals[i].Z) : Vector3.zero);
                }

                AddUvs(primitive.GetVertexAccessor("TEXCOORD_0"), uv0, count);
                var texCoord1 = primitive.GetVertexAccessor("TEXCOORD_1");
                hasUv1 |= texCoord1 != null;
                AddUvs(texCoord1, uv1, count);

                materialIndices[p] = primitive.Material?.LogicalIndex ?? -1;
                var list = new List<int>();
                switch (primitive.DrawPrimitiveType)
                {
                    case PrimitiveType.POINTS:
                        topologies[p] = MeshTopology.Points;
                        list.AddRange(primitive.GetPointIndices().Select(i => i + baseVertex));
                        break;
                    case PrimitiveType.LINES:
                    case PrimitiveType.LINE_LOOP:
                    case PrimitiveType.LINE_STRIP:
                        topologies[p] = MeshTopology.Lines;
                        foreach (var (a, b) in primitive.GetLineIndices())
                        {
                            list.Add(a + baseVertex);
                            list.Add(b + baseVertex);
                        }

                        break;
                    default:
                        topologies[p] = MeshTopology.Triangles;
                        // Mirroring x turns counter-clockwise fronts clockwise, so each triangle is
                        // rewound to keep its front.
                        foreach (var (a, b, c) in primitive.GetTriangleIndices())
                        {
                            list.Add(a + baseVertex);
                            list.Add(c + baseVertex);
                            list.Add(b + baseVertex);
                        }

                        break;
                }

                indices[p] = count > 0 ? list.ToArray() : Array.Empty<int>();
            }

            var mesh = new Mesh { name = source.Name ?? $"Mesh-{source.LogicalIndex}" };
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uv0.ToArray();
            if (hasUv1)
            {
                mesh.SetUVs(1, uv1.ToArray());
            }

            mesh.subMeshCount = primitives.Count;
            for (var p = 0; p < primitives.Count; p++)
            {
                mesh.SetIndices(indices[p], topologies[p], p);
            }

            if (missingNormals)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();
            return new MeshResult(source.LogicalIndex, Enumerable.Range(0, primitives.Count).ToArray(), materialIndices, mesh);
        }

        static void AddUvs(Accessor accessor, List<Vector2> uvs, int count)
        {
            var values = accessor?.AsVector2Array();
            for (var i = 0; i < count; i++)
            {
                uvs.Add(values != null ? new Vector2(values[i].X, 1 - values[i].Y) : Vector2.zero);
            }
        }

        void InstantiateNode(IInstantiator instantiator, Node node, uint? parentIndex)
        {
            var index = (uint)node.LogicalIndex;
            var transform = node.LocalTransform.GetDecomposed();
            var t = transform.Translation;
            var r = transform.Rotation;
            var s = transform.Scale;
            instantiator.CreateNode(index, parentIndex,
                new Vector3(-t.X, t.Y, t.Z),
                new Quaternion(r.X, -r.Y, -r.Z, r.W),
                new Vector3(s.X, s.Y, s.Z));
            instantiator.SetNodeName(index, node.Name ?? $"Node-{index}");

            if (node.Mesh != null)
            {
                instantiator.AddPrimitive(index, node.Mesh.Name, m_MeshResults[node.Mesh.LogicalIndex], 0);
            }

            if (node.PunctualLight != null)
            {
                instantiator.AddLightPunctual(index, ToSchema(node.PunctualLight));
            }

            foreach (var child in node.VisualChildren)
            {
                InstantiateNode(instantiator, child, index);
            }
        }

        static SchemaLight ToSchema(PunctualLight light)
        {
            var result = new SchemaLight
            {
                name = light.Name,
                color = new[] { light.Color.X, light.Color.Y, light.Color.Z },
                intensity = light.Intensity,
                range = light.Range,
            };
            switch (light.LightType)
            {
                case PunctualLightType.Directional:
                    result.type = SchemaLight.TypeDirectional;
                    break;
                case PunctualLightType.Spot:
                    result.type = SchemaLight.TypeSpot;
                    result.spot = new Schema.SpotLight { innerConeAngle = light.InnerConeAngle, outerConeAngle = light.OuterConeAngle };
                    break;
                default:
                    result.type = SchemaLight.TypePoint;
                    break;
            }

            return result;
        }
    }
}
