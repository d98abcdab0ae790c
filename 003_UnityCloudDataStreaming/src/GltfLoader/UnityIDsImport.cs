/*
 * Attaches glTF mesh-feature and instance-id data to streamed render objects as they are
 * instantiated. While registered, each added mesh whose primitive has feature ids and an
 * instance-id extension gets a UnityIdData built from the index texture, channels and texture
 * coordinate of feature-id set 0. That data is stored on the mesh's render object. Registration
 * ends itself when the instantiator finishes its scene. Channels are replaced with a fixed pair
 * for files whose generator version is earlier than 2024.2.
 */
using System;
using System.Collections.Generic;
using GLTFast.Newtonsoft;
using UnityEngine;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;

namespace Unity.Cloud.DataStreaming.GltfLoader
{
    /// <summary>
    /// One instance per import, tying a GltfImport to the instantiator whose mesh events it
    /// handles.
    /// </summary>
    internal class UnityIdsImportInstance
    {
        readonly GltfImport m_GltfImport;
        readonly StreamingGltfastInstantiator m_GltfastInstantiator;

        public UnityIdsImportInstance(GltfImport gltf, StreamingGltfastInstantiator inst)
        {
            m_GltfImport = gltf;
            m_GltfastInstantiator = inst;
        }

        public void Register()
        {
            m_GltfastInstantiator.MeshAdded += GoGltfastInstantiatorOnMeshAdded;
            // Unhooking when the scene ends stops the handler from receiving events after this
            // import's scene is complete.
            m_GltfastInstantiator.EndSceneCompleted += Unregister;
        }

        public void Unregister()
        {
            m_GltfastInstantiator.EndSceneCompleted -= Unregister;
            m_GltfastInstantiator.MeshAdded -= GoGltfastInstantiatorOnMeshAdded;
        }

        /// <summary>
        /// Feature ids are looked up once for the mesh using PrimitiveNumeration, but instance ids
        /// are looked up per primitive index. When several primitives carry ids, the last one
        /// processed sets the render object's UnityIdData.
        /// </summary>
        void GoGltfastInstantiatorOnMeshAdded(StreamingGltfastInstantiator.MeshAddedData meshData)
        {
            if (!TryGetFeatureIds(meshData.MeshResult.meshIndex, meshData.PrimitiveNumeration,
                    out var featureIds))
            {
                return;
            }

            foreach (var primitiveIndex in meshData.MeshResult.primitiveIndices)
            {
                if (TryGetInstanceIds(meshData.MeshResult.meshIndex, primitiveIndex, out var instanceIds))
                {
                    // Only feature-id set 0 is used; any other sets are ignored.
                    if (featureIds.TryGetValue(0, out var featureIdInfo))
                    {
                        var indexTex = m_GltfImport.GetTexture(featureIdInfo.texture.index);
                        if (indexTex != null)
                        {
                            var data = new UnityIdData(
                                indexTex,
                                instanceIds,
                                meshData.PrimitiveNumeration,
                                featureIdInfo.texture.texCoord,
                                featureIdInfo.nullFeatureId,
                                HardcodeIndexTextureChannelsForLegacyPixyz(featureIdInfo.texture.channels));
                            // Clamp and point filtering keep sampling from blending neighbouring
                            // id texels or wrapping across the texture edges.
                            data.IndexTexture.wrapMode = TextureWrapMode.Clamp;
                            data.IndexTexture.filterMode = FilterMode.Point;

                            meshData.RenderObjectData.UnityIdData = data;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fails when the mesh-feature import addon is absent or reports no ids for this primitive.
        /// </summary>
        bool TryGetFeatureIds(int meshIndex, int primitiveNumeration,
            out Dictionary<int, FeatureId> featureIds)
        {
            featureIds = null;
            var ext = m_GltfImport.GetImportAddonInstance<MeshFeatureImport>();
            if (ext == null)
            {
                return false;
            }

            featureIds = ext.GetFeatureIds(meshIndex, primitiveNumeration);
            return featureIds.Count > 0;
        }

        /// <summary>
        /// Succeeds only when the source root exists and the primitive has a non-null instance-id
        /// extension. The extension's ids value is then resolved through the UnityIdsImport addon.
        /// </summary>
        bool TryGetInstanceIds(int meshIndex, int primitiveIndex, out InstanceId[] ids)
        {
            ids = null;
            var root = m_GltfImport.GetSourceRoot();
            if (root == null)
            {
                return false;
            }

            var primitive = root.meshes[meshIndex].primitives[primitiveIndex];
            if (primitive.extensions == null ||
                !primitive.extensions.TryGetValue(ExtensionUnityIds.EXTENSION_NAME, out MeshPrimitiveUnityId unityIds) ||
                unityIds == null)
            {
                return false;
            }

            var importHandle = m_GltfImport.GetImportAddonInstance<UnityIdsImport>();
            ids = importHandle.GetIds(unityIds.ids);
            return true;
        }

        // The hardcoded color channels to apply to the unity ID texture.
        static readonly int[] k_LegacyChannels = {2, 1};

        // Pixyz versions >= to this don't need the hardcoded color channels.
        static readonly Version k_MinNonLegacyVersion = new(2024, 2);

        /// <summary>
        /// A last token of 2023.1 parses as lower than 2024.2 and yields the fixed channels {2, 1}.
        /// A version of 2024.2 or later, an unparsable token, or a missing generator keeps the
        /// deserialized channels.
        /// </summary>
        int[] HardcodeIndexTextureChannelsForLegacyPixyz(int[] deserializedChannels)
        {
            var root = m_GltfImport.GetSourceRoot();
            if (root == null || root.Asset?.generator == null)
            {
                return deserializedChannels;
            }

            // We assume the last word is the version
            // For example: "Pixyz File Exporter for glTF | pxz2024.2.0.0 | RELEASE 2024.2"
            var splitGenerator = root.Asset.generator.Split(' ');
            // Splitting on single spaces means a trailing space leaves an empty last token, which
            // fails to parse and keeps the file's own channels.
            if (!Version.TryParse(splitGenerator[^1], out var generatorVersion))
            {
                return deserializedChannels;
            }

            // Pixyz version before 2024.2
            if (generatorVersion < k_MinNonLegacyVersion)
            {
                // return hard-set channel value
                return k_LegacyChannels;
            }

            return deserializedChannels;
        }
    }

    [System.Serializable]
    class UnityIdTable
    {
        /// <summary>
        /// Starts at -1 until a deserialized value sets it.
        /// </summary>
        public int ids = -1;
    }
}
