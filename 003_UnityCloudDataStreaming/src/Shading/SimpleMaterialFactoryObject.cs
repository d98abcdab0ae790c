using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Shading
{
    /// <summary>
    /// Factory asset for the default render pipeline: one source material and one property mapping
    /// per material type.
    /// </summary>
    [CreateAssetMenu(fileName = "Material Factory", menuName = "ScriptableObjects/Simple Material Factory", order = k_AssetMenuOrder)]
    class SimpleMaterialFactoryObject : StreamingMaterialFactoryObject
    {
        [Serializable]
        public struct MaterialEntry
        {
            public SerializableMaterialType MaterialType;
            public Material Material;
            public StreamingShaderPropertiesObject Properties;
        }

        public List<MaterialEntry> Materials;

        protected override StreamingMaterialFactory Instantiate()
        {
            return new SimpleMaterialFactory(Materials);
        }
    }

    /// <summary>
    /// Makes a <see cref="SimpleMaterial"/> from the entry of the requested type; each call copies
    /// the entry's source material.
    /// </summary>
    sealed class SimpleMaterialFactory : StreamingMaterialFactory
    {
        readonly Dictionary<MaterialType, SimpleMaterialFactoryObject.MaterialEntry> m_Entries =
            new Dictionary<MaterialType, SimpleMaterialFactoryObject.MaterialEntry>();

        /// <summary>
        /// A later entry of the same type replaces an earlier one.
        /// </summary>
        public SimpleMaterialFactory(IEnumerable<SimpleMaterialFactoryObject.MaterialEntry> entries)
        {
            foreach (var entry in entries)
            {
                m_Entries[(MaterialType)entry.MaterialType] = entry;
            }
        }

        /// <summary>
        /// Throws NotSupportedException for a type the factory asset has no entry for.
        /// </summary>
        public override IStreamingMaterial InstantiateMaterial(MaterialType type)
        {
            if (!m_Entries.TryGetValue(type, out var entry))
            {
                throw new NotSupportedException($"No material for {type.Lighting} {type.AlphaMode} in the material factory.");
            }

            var properties = entry.Properties;
            return new SimpleMaterial(entry.Material, properties.RangeAndVectorList, properties.TextureList, properties.ModeList);
        }
    }
}
