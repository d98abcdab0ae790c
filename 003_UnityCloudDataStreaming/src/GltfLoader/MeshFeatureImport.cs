/*
 * Collects feature id data from mesh primitive extensions while a glTF import runs, and serves it
 * afterwards by mesh and primitive index. Inject subscribes to the import's MeshResultAssigned
 * event. For each listed primitive, the handler reads the source root, pulls the featureIds array
 * from the primitive's extension and keeps only the valid entries. It stores them in a nested
 * mesh, primitive and feature map. GetFeatureIds reads that map, so it returns data only after
 * those events have fired.
 */
using System.Collections.Generic;
using GLTFast.Addons;
using GLTFast.Newtonsoft;
using GLTFast.Newtonsoft.Schema;

namespace Unity.Cloud.DataStreaming.GltfLoader
{
    class MeshFeatureImport : ImportAddonInstance
    {
        /// <summary>
        /// Set only by Inject, and only when the import is a GltfImport, before the event handler
        /// is subscribed.
        /// </summary>
        GltfImport m_GltfImport;

        // meshIndex to a map of primitiveIndex to a map of featureIndex to featureIds
        // primitives that contain invalid feature id data will be absence entries
        Dictionary<int, Dictionary<int, Dictionary<int, FeatureId>>> m_IndexFeatureIds;

        /// <summary>
        /// One static instance is returned for every failed lookup, so all callers share the same
        /// empty dictionary.
        /// </summary>
        static readonly Dictionary<int, FeatureId> k_EmptyFeatureIds = new Dictionary<int, FeatureId>();

        public override bool SupportsGltfExtension(string extensionName)
        {
            return ExtensionMeshFeature.SupportsExtension(extensionName);
        }

        public override void Inject(GLTFast.GltfImportBase gltfImportBase)
        {
            // Other import types are ignored: nothing is subscribed, and GetFeatureIds then always
            // returns the empty map.
            if (gltfImportBase is not GltfImport gltfImport)
                return;

            m_GltfImport = gltfImport;
            m_GltfImport.AddImportAddonInstance(this);

            m_GltfImport.MeshResultAssigned += GltfImportOnMeshResultAssigned;
        }

        // returns a map of featureIndex to featureIds, or an empty dictionary if not found
        public Dictionary<int, FeatureId> GetFeatureIds(int meshIndex, int primitiveIndex)
        {
            // must be invoked after the gltf has been loaded
            if (m_IndexFeatureIds == null
                || !m_IndexFeatureIds.TryGetValue(meshIndex, out var primitiveMap)
                || !primitiveMap.TryGetValue(primitiveIndex, out var featureIdMap))
                return k_EmptyFeatureIds;

            return featureIdMap;
        }

        void GltfImportOnMeshResultAssigned(int meshResultIndex, int meshIndex, int[] primitiveIndices)
        {
            var gltf = m_GltfImport.GetSourceRoot();
            if (gltf == null)
                return;

            // The map is passed by ref so the static method can create it lazily on the first
            // event.
            GltfImportOnMeshResultAssignedInternal(gltf, ref m_IndexFeatureIds, meshIndex, primitiveIndices);
        }

        internal static void GltfImportOnMeshResultAssignedInternal(Root gltf,
            ref Dictionary<int, Dictionary<int, Dictionary<int, FeatureId>>> indexFeatureIds,
            int meshIndex,
            int[] primitiveIndices)
        {
            indexFeatureIds ??= new Dictionary<int, Dictionary<int, Dictionary<int, FeatureId>>>();

            // get or create primitive map
            if (!indexFeatureIds.TryGetValue(meshIndex, out var primitiveFeatureIds))
            {
                primitiveFeatureIds = new Dictionary<int, Dictionary<int, FeatureId>>();
                indexFeatureIds[meshIndex] = primitiveFeatureIds;
            }

            // A primitive that fails either step gets no entry, and any entry already stored for
            // that index is left as it was.
            foreach (var primitiveIndex in primitiveIndices)
            {
                if (TryGetFeatureIds(gltf, meshIndex, primitiveIndex, out var featureIds)
                    && TryMapFeatureIds(featureIds, out var dictionary))
                {
                    primitiveFeatureIds[primitiveIndex] = dictionary;
                }
            }
        }

        internal static bool TryGetFeatureIds(Root gltf, int meshIndex, int primitiveIndex, out FeatureId[] ids)
        {
            ids = null;

            // There is no bounds check here, so an out-of-range mesh or primitive index throws.
            var meshPrimitive = gltf.meshes[meshIndex].primitives[primitiveIndex];
            // The 'is true' test treats a null extensions collection the same as a missing key.
            if (meshPrimitive.extensions?.TryGetValue(ExtensionMeshFeature.EXTENSION_NAME,
                    out MeshPrimitiveFeature meshFeature) is true)
            {
                // An extension with a null or empty featureIds array counts as having no data.
                if (meshFeature?.featureIds == null || meshFeature.featureIds.Length == 0)
                    return false;

                ids = meshFeature.featureIds;
                return true;
            }

            return false;
        }

        internal static bool TryMapFeatureIds(FeatureId[] featureIds, out Dictionary<int, FeatureId> featureIdMap)
        {
            featureIdMap = null;

            // Keys keep each id's position in the source array, so gaps remain: ids [valid,
            // invalid, valid] map to keys 0 and 2.
            for (var i = 0; i < featureIds.Length; i++)
            {
                var featureId = featureIds[i];

                if (!ValidateFeatureId(featureId))
                    continue;

                featureIdMap ??= new Dictionary<int, FeatureId>();
                featureIdMap[i] = featureId;
            }

            // Returns false with a null map when no id passes validation.
            return featureIdMap != null;
        }

        public override void Inject(GLTFast.IInstantiator instantiator) { }

        public override void Dispose() { }

        internal static bool ValidateFeatureId(FeatureId featureId)
        {
            // A null featureId or null texture fails the property pattern; nullFeatureId 0,
            // featureCount 1, texture index 0 and texCoord 0 pass.
            return featureId is { nullFeatureId : >= 0, featureCount : >= 1, texture : { index: >= 0, texCoord: >= 0 } };
        }
    }
}
