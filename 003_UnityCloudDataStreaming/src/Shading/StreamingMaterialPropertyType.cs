namespace Unity.Cloud.DataStreaming.Shading
{
    /// <summary>
    /// Material property.
    /// </summary>
    internal enum StreamingMaterialPropertyType
    {
        // PBR
        /// <summary>
        /// Base color texture.
        /// </summary>
        AlbedoTexture,
        
        /// <summary>
        /// Base color factor.
        /// </summary>
        AlbedoColor,
        
        /// <summary>
        /// Metallic factor.
        /// </summary>
        MetallicFactor,

        /// <summary>
        /// Roughness factor
        /// </summary>
        RoughnessFactor,
        
        /// <summary>
        /// Metallic and roughness packaged texture in one.
        /// </summary>
        MetallicRoughnessTexture,
        
        /// <summary>
        /// Normal vector map.
        /// </summary>
        NormalTexture,
        
        /// <summary>
        /// Normal vector scale.
        /// </summary>
        NormalScale,

        // 2.0
        AlphaCutoff,

        /// <summary>
        /// Values are numbered by position: AlbedoTexture is 0, AlphaCutoff 7 and DoubleSided 8, so
        /// inserting a member shifts every later value.
        /// </summary>
        DoubleSided,

        // Cloud
        MaskTexture, 
        MaskTextureCoord, 
        /// <summary>
        /// This AlphaClip is a material property, separate from the AlphaClip value of
        /// MaterialAlphaMode.
        /// </summary>
        AlphaClip,

        // KHR_materials_clearcoat.
        ClearcoatFactor, 
        /// <summary>
        /// Each extension group pairs factor members with texture members.
        /// </summary>
        ClearcoatTexture,
        ClearcoatRoughnessFactor, 
        ClearcoatRoughnessTexture,
        ClearcoatNormalTexture,

        // KHR_materials_emissive_strength.
        EmissiveFactor, 
        EmissiveTexture,

        // KHR_materials_occlusion.
        OcclusionStrength, 
        OcclusionTexture,

        // KHR_materials_transmission.
        TransmissionFactor, 
        TransmissionTexture,

        // KHR_materials_specular.
        SpecularFactor, 
        SpecularTexture,
        SpecularColorFactor, 
        SpecularColorTexture,

        // KHR_materials_volume.
        ThicknessFactor, 
        ThicknessTexture,
        AttenuationDistance, 
        /// <summary>
        /// AttenuationColor is last, at 30; members appended after it keep all earlier values.
        /// </summary>
        AttenuationColor
    }
}
