using System;
using System.Collections.Generic;
using GLTFast;
using GLTFast.Schema;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;
using GltfImport = GLTFast.Newtonsoft.GltfImport;
using SchemaMaterial = GLTFast.Newtonsoft.Schema.Material;

namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// Builds a <see cref="RenderObjectData"/> tree from an imported glTF scene instead of
    /// GameObjects: a non-renderable scene root, one node per glTF node with its local transform,
    /// and streaming materials made by the material factory. The tree is built when the scene ends,
    /// so MeshAdded is raised for each mesh once its render data exists, and EndSceneCompleted
    /// after the whole tree is done.
    /// </summary>
    class StreamingGltfastInstantiator : IInstantiator
    {
        /// <summary>
        /// A mesh placed in the tree: the import's mesh result, its numeration among the results of
        /// its glTF mesh, and the render data that draws it.
        /// </summary>
        internal readonly struct MeshAddedData
        {
            public MeshAddedData(MeshResult meshResult, int primitiveNumeration, RenderObjectData renderObjectData)
            {
                MeshResult = meshResult;
                PrimitiveNumeration = primitiveNumeration;
                RenderObjectData = renderObjectData;
            }

            public MeshResult MeshResult { get; }
            public int PrimitiveNumeration { get; }
            public RenderObjectData RenderObjectData { get; }
        }

        /// <summary>
        /// glTF lights shine along -z and the engine's along +z, so a light sits on a child turned
        /// half a turn about y.
        /// </summary>
        static readonly double4x4 k_LightFromNode =
            Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(180, Vector3.up), Vector3.one).ToDouble4x4();

        static readonly Vector4 k_TextureSt = new Vector4(1, 1, 0, 0);

        const string k_UnlitExtension = "KHR_materials_unlit";
        const string k_VolumeExtension = "KHR_materials_volume";

        readonly GltfImport m_GltfImport;
        readonly ModelStreamId m_ModelId;
        readonly StreamingMaterialFactory m_MaterialFactory;
        readonly LightingType m_LightingType;
        readonly Dictionary<uint, Node> m_Nodes = new Dictionary<uint, Node>();
        string m_SceneName;

        class Node
        {
            public string Name;
            public double4x4 Transform;
            public readonly List<(MeshResult result, int numeration, string name)> Meshes = new List<(MeshResult, int, string)>();
            public LightPunctual Light;
            public readonly List<uint> Children = new List<uint>();
        }

        public StreamingGltfastInstantiator(GltfImport gltfImport, ModelStreamId modelId,
            StreamingMaterialFactory materialFactory, LightingType lightingType)
        {
            m_GltfImport = gltfImport;
            m_ModelId = modelId;
            m_MaterialFactory = materialFactory;
            m_LightingType = lightingType;
        }

        public event Action<MeshAddedData> MeshAdded;

        public event Action EndSceneCompleted;

        /// <summary>
        /// The tree of the last scene built, or null before its end.
        /// </summary>
        public RenderObjectData SceneRoot { get; private set; }

        public void BeginScene(string name, uint[] rootNodeIndices)
        {
            m_Nodes.Clear();
            m_SceneName = name;
            SceneRoot = null;
        }

        public void CreateNode(uint nodeIndex, uint? parentIndex, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            m_Nodes[nodeIndex] = new Node { Transform = Matrix4x4.TRS(position, rotation, scale).ToDouble4x4() };
            if (parentIndex.HasValue && m_Nodes.TryGetValue(parentIndex.Value, out var parent))
            {
                parent.Children.Add(nodeIndex);
            }
        }

        public void SetNodeName(uint nodeIndex, string name)
        {
            m_Nodes[nodeIndex].Name = name;
        }

        public void AddPrimitive(uint nodeIndex, string meshName, MeshResult meshResult, int primitiveNumeration)
        {
            m_Nodes[nodeIndex].Meshes.Add((meshResult, primitiveNumeration, meshName));
        }

        public void AddLightPunctual(uint nodeIndex, LightPunctual light)
        {
            m_Nodes[nodeIndex].Light = light;
        }

        public void EndScene(uint[] rootNodeIndices)
        {
            var root = new RenderObjectData(m_ModelId, double4x4.identity) { Name = m_SceneName ?? "Scene" };
            foreach (var index in rootNodeIndices)
            {
                root.AddChild(BuildNode(index));
            }

            SceneRoot = root;
            EndSceneCompleted?.Invoke();
        }

        /// <summary>
        /// A node with one mesh draws it itself; a node with several gets one child per mesh.
        /// </summary>
        RenderObjectData BuildNode(uint index)
        {
            var node = m_Nodes[index];
            RenderObjectData data;
            if (node.Meshes.Count == 1)
            {
                data = CreateMeshData(node.Meshes[0].result, node.Meshes[0].numeration, node.Transform, node.Name);
            }
            else
            {
                data = new RenderObjectData(m_ModelId, node.Transform) { Name = node.Name };
                foreach (var (result, numeration, name) in node.Meshes)
                {
                    data.AddChild(CreateMeshData(result, numeration, double4x4.identity, name ?? node.Name));
                }
            }

            if (node.Light != null)
            {
                var light = new RenderObjectData(m_ModelId, k_LightFromNode) { Name = node.Light.name ?? "Light" };
                light.Metadata.SetPunctualLightData(ToPunctualLightData(node.Light));
                data.AddChild(light);
            }

            foreach (var child in node.Children)
            {
                data.AddChild(BuildNode(child));
            }

            return data;
        }

        RenderObjectData CreateMeshData(MeshResult result, int numeration, double4x4 transform, string name)
        {
            var materials = new IStreamingMaterial[result.materialIndices.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                materials[i] = CreateMaterial(result.materialIndices[i]);
            }

            var data = new RenderObjectData(m_ModelId, transform, result.mesh, materials) { Name = name };
            MeshAdded?.Invoke(new MeshAddedData(result, numeration, data));
            return data;
        }

        /// <summary>
        /// Every submesh gets its own material, so per-object changes such as masks stay on that
        /// object. Index -1, or one outside the file's materials, gives the glTF default material.
        /// </summary>
        IStreamingMaterial CreateMaterial(int materialIndex)
        {
            var materials = m_GltfImport.GetSourceRoot().materials;
            var source = materialIndex >= 0 && materialIndex < materials.Length ? materials[materialIndex] : new SchemaMaterial();

            var material = m_MaterialFactory.InstantiateMaterial(new MaterialType(GetLighting(source), GetAlphaMode(source)));
            var pbr = source.pbrMetallicRoughness ?? new GLTFast.Newtonsoft.Schema.PbrMetallicRoughness();
            material.SetAlbedoColor(ToColor(pbr.baseColorFactor));
            if (TryGetTexture(pbr.baseColorTexture, out var baseColor))
                material.SetAlbedoTexture(baseColor, k_TextureSt, 0);

            material.SetMetallicFactor(pbr.metallicFactor);
            material.SetRoughnessFactor(pbr.roughnessFactor);
            if (TryGetTexture(pbr.metallicRoughnessTexture, out var metallicRoughness))
                material.SetMetallicRoughnessTexture(metallicRoughness, k_TextureSt, 0);

            if (TryGetTexture(source.normalTexture, out var normal))
            {
                material.SetNormalTexture(normal, k_TextureSt, 0);
                material.SetNormalScale(source.normalTexture.scale);
            }

            if (TryGetTexture(source.occlusionTexture, out var occlusion))
            {
                material.SetOcclusionTexture(occlusion, k_TextureSt, 0);
                material.SetOcclusionStrength(source.occlusionTexture.strength);
            }

            material.SetEmissiveFactor(ToColor(source.emissiveFactor));
            if (TryGetTexture(source.emissiveTexture, out var emissive))
                material.SetEmissiveTexture(emissive, k_TextureSt, 0);

            if (source.alphaMode == SchemaMaterial.AlphaModeMask)
                material.SetAlphaCutoff(source.alphaCutoff);

            material.SetEnableDoubleSided(source.doubleSided);

            if (source.extensions != null && source.extensions.TryGetValue(k_VolumeExtension, out KhrMaterialsVolumeExtension volume) && volume != null)
            {
                material.SetThicknessFactor(volume.thicknessFactor);
                if (TryGetTexture(volume.thicknessTexture, out var thickness))
                    material.SetThicknessTexture(thickness, k_TextureSt, 0);

                material.SetAttenuationDistance(volume.attenuationDistance);
                material.SetAttenuationColor(ToColor(volume.attenuationColor));
            }

            return material;
        }

        /// <summary>
        /// The model's lighting type wins; with Default, the material's unlit extension decides.
        /// </summary>
        MaterialLighting GetLighting(SchemaMaterial source)
        {
            switch (m_LightingType)
            {
                case LightingType.Lit:
                    return MaterialLighting.Lit;
                case LightingType.Unlit:
                    return MaterialLighting.Unlit;
                default:
                    return source.extensions != null && source.extensions.TryGetValue<object>(k_UnlitExtension, out _)
                        ? MaterialLighting.Unlit
                        : MaterialLighting.Lit;
            }
        }

        static MaterialAlphaMode GetAlphaMode(SchemaMaterial source)
        {
            switch (source.alphaMode)
            {
                case SchemaMaterial.AlphaModeBlend:
                    return MaterialAlphaMode.Transparent;
                case SchemaMaterial.AlphaModeMask:
                    return MaterialAlphaMode.AlphaClip;
                default:
                    return MaterialAlphaMode.Opaque;
            }
        }

        bool TryGetTexture(TextureInfo info, out Texture2D texture)
        {
            texture = info != null ? m_GltfImport.GetTexture(info.index) : null;
            return texture != null;
        }

        /// <summary>
        /// Three components give an opaque colour.
        /// </summary>
        static Color ToColor(float[] values)
        {
            return new Color(values[0], values[1], values[2], values.Length > 3 ? values[3] : 1);
        }

        /// <summary>
        /// Cone angles become the engine's full cone angles in degrees; an unbounded range keeps the
        /// engine's default range.
        /// </summary>
        static PunctualLightData ToPunctualLightData(LightPunctual light)
        {
            var data = new PunctualLightData
            {
                Type = light.type == LightPunctual.TypeDirectional ? LightType.Directional
                    : light.type == LightPunctual.TypeSpot ? LightType.Spot : LightType.Point,
                Color = ToColor(light.color),
                Intensity = light.intensity,
                Range = light.range > 0 ? light.range : 10,
            };
            if (light.spot != null)
            {
                data.InnerConeAngle = light.spot.innerConeAngle * 2 * Mathf.Rad2Deg;
                data.OuterConeAngle = light.spot.outerConeAngle * 2 * Mathf.Rad2Deg;
            }

            return data;
        }
    }
}
