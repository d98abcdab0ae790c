/*
 * Holds the lighting and alpha-mode parts of a MaterialType in a [Serializable] struct with public
 * fields so Unity can serialize them. Explicit conversions go both ways by copying just those two
 * values.
 */
using System;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Shading
{
    [Serializable]
    struct SerializableMaterialType
    {
        public MaterialLighting Lighting;
        public MaterialAlphaMode AlphaMode;
        
        public SerializableMaterialType(MaterialType type)
        {
            Lighting = type.Lighting;
            AlphaMode = type.AlphaMode;
        }
        
        /// <summary>
        /// Builds a new MaterialType from the two stored fields, so only lighting and alpha mode
        /// carry over.
        /// </summary>
        public static explicit operator MaterialType(SerializableMaterialType serializableMaterialType)
        {
            return new MaterialType(serializableMaterialType.Lighting, serializableMaterialType.AlphaMode);
        }

        public static explicit operator SerializableMaterialType(MaterialType type)
        {
            return new SerializableMaterialType(type);
        }
    }
}
