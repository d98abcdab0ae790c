using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using GltfImport = GLTFast.Newtonsoft.GltfImport;

namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// Decodes glTF and GLB content into a <see cref="RenderObjectData"/> tree, with the mesh
    /// features and Unity id add-ons attached to every import. Each loaded tree keeps its import,
    /// which owns the meshes and textures, until the tree is unloaded.
    /// </summary>
    class GltfContentLoader : IGeometryLoader
    {
        static readonly DataType[] k_SupportedDataTypes = { DataType.Glb, DataType.Gltf };

        readonly StreamingMaterialFactory m_MaterialFactory;
        readonly IResourceProvider m_Provider;
        readonly LightingType m_LightingType;
        readonly StreamingTextureSettings m_TextureSettings;
        readonly ConcurrentDictionary<RenderObjectData, GltfImport> m_Imports = new ConcurrentDictionary<RenderObjectData, GltfImport>();

        public GltfContentLoader(ModelStreamId modelId, StreamingMaterialFactory materialFactory,
            IResourceProvider provider, LightingType lightingType, StreamingTextureSettings textureSettings)
        {
            ModelId = modelId;
            m_MaterialFactory = materialFactory;
            m_Provider = provider;
            m_LightingType = lightingType;
            m_TextureSettings = textureSettings;
        }

        public IEnumerable<DataType> SupportedDataTypes => k_SupportedDataTypes;

        public ModelStreamId ModelId { get; }

        /// <summary>
        /// Disposes the response once its content is read. Returns null when the token is cancelled;
        /// empty or unreadable content fails the task. External buffers and images are fetched
        /// through the provider, relative to <paramref name="baseUri"/>.
        /// </summary>
        public async Task<RenderObjectData> LoadAsync(IResourceResponse response, Uri baseUri, CancellationToken cancellationToken)
        {
            byte[] content;
            using (response)
            {
                content = await response.GetContentAsByteAsync();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            if (content == null || content.Length == 0)
            {
                throw new InvalidDataException($"The glTF under {baseUri} is empty.");
            }

            var gltfImport = new GltfImport(new ProviderDownloadProvider(m_Provider));
            new MeshFeatureImport().Inject(gltfImport);
            new UnityIdsImport().Inject(gltfImport);

            var settings = new ImportSettings
            {
                GenerateMipMaps = m_TextureSettings.generateMipMaps,
                DefaultFilterMode = m_TextureSettings.defaultFilterMode,
                AnisotropicFilterLevel = m_TextureSettings.anisotropicFilterLevel,
            };

            try
            {
                if (!await gltfImport.Load(content, baseUri, settings, cancellationToken))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        gltfImport.Dispose();
                        return null;
                    }

                    throw new InvalidDataException($"Unable to load the glTF under {baseUri}.");
                }

                var instantiator = new StreamingGltfastInstantiator(gltfImport, ModelId, m_MaterialFactory, m_LightingType);
                if (!await gltfImport.InstantiateMainSceneAsync(instantiator, cancellationToken))
                {
                    gltfImport.Dispose();
                    return null;
                }

                var root = instantiator.SceneRoot;
                m_Imports[root] = gltfImport;
                return root;
            }
            catch
            {
                gltfImport.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disposes the materials of the tree and its import, which destroys the meshes and
        /// textures. Data this loader did not load is ignored.
        /// </summary>
        public Task UnloadAsync(RenderObjectData data, CancellationToken cancellationToken)
        {
            if (data != null && m_Imports.TryRemove(data, out var gltfImport))
            {
                DisposeMaterials(data);
                gltfImport.Dispose();
            }

            return Task.CompletedTask;
        }

        static void DisposeMaterials(RenderObjectData data)
        {
            if (data.Materials != null)
            {
                foreach (var material in data.Materials)
                {
                    material.Dispose();
                }
            }

            if (data.Children != null)
            {
                foreach (var child in data.Children)
                {
                    DisposeMaterials(child);
                }
            }
        }

        /// <summary>
        /// Fetches a glTF's external files through the model's resource provider.
        /// </summary>
        sealed class ProviderDownloadProvider : IDownloadProvider
        {
            readonly IResourceProvider m_Provider;

            public ProviderDownloadProvider(IResourceProvider provider)
            {
                m_Provider = provider;
            }

            public async Task<byte[]> RequestAsync(Uri uri, CancellationToken cancellationToken)
            {
                using var response = await m_Provider.Request(uri, cancellationToken);
                if (response == null || !response.IsSuccessStatusCode)
                {
                    throw new FileNotFoundException(response?.Error ?? $"No response for {uri}");
                }

                return await response.GetContentAsByteAsync();
            }
        }
    }
}
