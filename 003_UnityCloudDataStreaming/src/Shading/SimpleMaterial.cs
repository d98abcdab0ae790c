/*
 * Drives a Unity material from streamed material data by mapping abstract property types to shader
 * property IDs. Serializable descriptors, grouped in a ScriptableObject, name the shader
 * properties for scalar and color values, for textures with their tiling and rotation companions,
 * and for modes. SimpleMaterial copies a base material, resolves those names to IDs once in its
 * constructor, and each setter looks the type up and writes to the copy, doing nothing when the
 * type was not described. Alpha clipping and double-sided rendering instead use shader keywords,
 * fixed property IDs and the RenderType tag.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;
using UnityEngine.Serialization;

namespace Unity.Cloud.DataStreaming.Shading
{
    /// <summary>
    /// Names the shader property that receives one float or color value for the given property
    /// type; SetFloat and SetColor both read the lookup built from these entries.
    /// </summary>
    [Serializable]
    class StreamingShaderPropertyRangeAndVector
    {
        public StreamingShaderPropertyRangeAndVector(StreamingMaterialPropertyType type, string name)
        {
            Type = type;
            Name = name;
        }

        public StreamingMaterialPropertyType Type;

        public string Name;
    }

    /// <summary>
    /// Names a texture property together with the properties for its scale-tiling vector and
    /// rotation float. The constructor does not set TextureRotation, so it keeps whatever value the
    /// serialized field is given.
    /// </summary>
    [Serializable]
    class StreamingShaderPropertyTexture
    {
        public StreamingShaderPropertyTexture(StreamingMaterialPropertyType type, string name, string st = null)
        {
            Type = type;
            Name = name;
            TextureScaleTiling = st;
        }

        public StreamingMaterialPropertyType Type;

        public string Name;

        public string TextureScaleTiling;

        public string TextureRotation;
    }

    /// <summary>
    /// Records a mode property type only; no shader name is stored.
    /// </summary>
    [Serializable]
    class StreamingShaderPropertyMode
    {
        public StreamingShaderPropertyMode(StreamingMaterialPropertyType type)
        {
            Type = type;
        }

        public StreamingMaterialPropertyType Type;
    }

    /// <summary>
    /// Holds three descriptor lists whose element types match the parameters of the SimpleMaterial
    /// constructor.
    /// </summary>
    class StreamingShaderPropertiesObject : ScriptableObject
    {
        public List<StreamingShaderPropertyRangeAndVector> RangeAndVectorList;

        public List<StreamingShaderPropertyTexture> TextureList;

        public List<StreamingShaderPropertyMode> ModeList;
    }

    sealed class SimpleMaterial : IStreamingMaterial
    {
        /// <summary>
        /// IDs resolved from one texture descriptor: the texture itself, its scale-tiling vector
        /// and its rotation float.
        /// </summary>
        struct ResolvedProperty
        {
            public int ID;

            public int TextureScaleTiling;

            public int TextureRotation;
        }

        /// <summary>
        /// Each list is resolved into its own dictionary keyed by property type. Dictionary.Add
        /// throws ArgumentException when a type appears twice within one list, so each type may be
        /// described at most once per list. The same type in two different lists is accepted
        /// because the dictionaries are separate.
        /// </summary>
        public SimpleMaterial(Material mat, IEnumerable<StreamingShaderPropertyRangeAndVector> rangeAndVectorList, IEnumerable<StreamingShaderPropertyTexture> textureList, IEnumerable<StreamingShaderPropertyMode> modeList)
        {
            // Every setter writes to this copy, so the base material passed in is left untouched;
            // DontSaveInEditor keeps the runtime copy out of saved scenes.
            var instance = new Material(mat);
            instance.hideFlags = HideFlags.DontSaveInEditor;
            UnityMaterial = instance;

            foreach (var rangeAndVector in rangeAndVectorList)
            {
                // Resolving names to IDs once here spares a string lookup on every later set.
                m_ResolvedPropertiesRangeAndVector.Add(rangeAndVector.Type, Shader.PropertyToID(rangeAndVector.Name));
            }
            foreach (var texture in textureList)
            {
                m_ResolvedPropertiesTexture.Add(texture.Type, new ResolvedProperty
                {
                    ID = Shader.PropertyToID(texture.Name),
                    TextureScaleTiling = Shader.PropertyToID(texture.TextureScaleTiling),
                    TextureRotation = Shader.PropertyToID(texture.TextureRotation)
                });
            }
            // Every mode type is recorded with the value 0.
            foreach (var mode in modeList)
            {
                m_ResolvedPropertiesMode.Add(mode.Type, 0);
            }
        }

        public Material UnityMaterial { get; }

        /// <summary>
        /// The flag is passed before it is set, so the first call destroys the material and every
        /// later call returns early.
        /// </summary>
        public void Dispose()
        {
            Dispose(m_Disposed);
            m_Disposed = true;
        }

        /// <summary>
        /// The parameter means "already disposed", not "disposing": true skips all work, and false
        /// destroys the material copy.
        /// </summary>
        public void Dispose(bool disposed)
        {
            if (disposed)
            {
                return;
            }
            // Object.Destroy is deferred and is for play mode; outside play mode, as in the
            // editor, DestroyImmediate frees the copy at once.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(UnityMaterial);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(UnityMaterial);
            }
        }

        /// <summary>
        /// Each public setter forwards to a private helper with a fixed property type. If the
        /// descriptor lists did not include that type, the call is silently ignored.
        /// </summary>
        public void SetAlbedoColor(Color color)
        {
            SetColor(StreamingMaterialPropertyType.AlbedoColor, color);
        }

        public void SetAlbedoTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.AlbedoTexture, texture, textureSt, textureRotation);
        }

        public void SetAlphaCutoff(float alphaCutoff)
        {
            SetFloat(StreamingMaterialPropertyType.AlphaCutoff, alphaCutoff);
        }

        /// <summary>
        /// Alpha clip and double-sided are not looked up in the descriptor lists; they always write
        /// fixed keywords, properties and tags.
        /// </summary>
        public void SetEnableAlphaClip(bool enableAlphaClip)
        {
            SetAlphaClip(enableAlphaClip);
        }

        public void SetEnableDoubleSided(bool enableDoubleSided)
        {
            SetDoubleSided(enableDoubleSided);
        }

        public void SetClearcoatFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.ClearcoatFactor, factor);
        }

        public void SetClearcoatNormalTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.ClearcoatNormalTexture, texture, textureSt, textureRotation);
        }

        public void SetClearcoatRoughnessFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.ClearcoatRoughnessFactor, factor);
        }

        public void SetClearcoatRoughnessTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.ClearcoatRoughnessTexture, texture, textureSt, textureRotation);
        }

        public void SetClearcoatTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.ClearcoatTexture, texture, textureSt, textureRotation);
        }

        public void SetMaskTexture(Texture texture)
        {
            SetTexture(StreamingMaterialPropertyType.MaskTexture, texture);
        }

        public void SetMaskTextureCoord(float textureCoord)
        {
            SetFloat(StreamingMaterialPropertyType.MaskTextureCoord, textureCoord);
        }

        public void SetNormalScale(float scale)
        {
            SetFloat(StreamingMaterialPropertyType.NormalScale, scale);
        }

        public void SetNormalTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.NormalTexture, texture, textureSt, textureRotation);
        }

        public void SetMetallicFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.MetallicFactor, factor);
        }

        public void SetRoughnessFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.RoughnessFactor, factor);
        }

        public void SetMetallicRoughnessTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.MetallicRoughnessTexture, texture, textureSt, textureRotation);
        }

        public void SetEmissiveFactor(Color factor)
        {
            SetColor(StreamingMaterialPropertyType.EmissiveFactor, factor);
        }

        public void SetEmissiveTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.EmissiveTexture, texture, textureSt, textureRotation);
        }

        public void SetOcclusionStrength(float strength)
        {
            SetFloat(StreamingMaterialPropertyType.OcclusionStrength, strength);
        }

        public void SetOcclusionTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.OcclusionTexture, texture, textureSt, textureRotation);
        }

        /// <summary>
        /// Explicit implementations can be called only through an IStreamingMaterial reference, not
        /// through a SimpleMaterial variable.
        /// </summary>
        void IStreamingMaterial.SetTransmissionFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.TransmissionFactor, factor);
        }

        void IStreamingMaterial.SetTransmissionTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.TransmissionTexture, texture, textureSt, textureRotation);
        }

        void IStreamingMaterial.SetSpecularFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.SpecularFactor, factor);
        }

        void IStreamingMaterial.SetSpecularTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.SpecularTexture, texture, textureSt, textureRotation);
        }

        void IStreamingMaterial.SetSpecularColorFactor(Color factor)
        {
            SetColor(StreamingMaterialPropertyType.SpecularColorFactor, factor);
        }

        void IStreamingMaterial.SetSpecularColorTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.SpecularColorTexture, texture, textureSt, textureRotation);
        }

        void IStreamingMaterial.SetThicknessFactor(float factor)
        {
            SetFloat(StreamingMaterialPropertyType.ThicknessFactor, factor);
        }

        void IStreamingMaterial.SetThicknessTexture(Texture texture, Vector4 textureSt, float textureRotation)
        {
            SetTexture(StreamingMaterialPropertyType.ThicknessTexture, texture, textureSt, textureRotation);
        }

        void IStreamingMaterial.SetAttenuationDistance(float distance)
        {
            SetFloat(StreamingMaterialPropertyType.AttenuationDistance, distance);
        }

        void IStreamingMaterial.SetAttenuationColor(Color attenuation)
        {
            SetColor(StreamingMaterialPropertyType.AttenuationColor, attenuation);
        }

        /// <summary>
        /// The keyword and _AlphaClip always follow the flag. The RenderType tag changes only when
        /// it currently holds the opposite state: enabling with Opaque sets TransparentCutout and
        /// _AlphaToMask 1, while disabling with TransparentCutout sets Opaque and _AlphaToMask 0.
        /// Any other tag, including an empty one, leaves both the tag and _AlphaToMask unchanged.
        /// </summary>
        void SetAlphaClip(bool enable)
        {
            if (enable)
            {
                UnityMaterial.EnableKeyword(k_AlphaTestOn);
            }
            else
            {
                UnityMaterial.DisableKeyword(k_AlphaTestOn);
            }
            UnityMaterial.SetFloat(k_AlphaClip, enable ? 1 : 0);
            if (UnityMaterial.GetTag(k_RenderType, true).Equals(enable ? k_Opaque : k_TransparentCutout))
            {
                UnityMaterial.SetOverrideTag(k_RenderType, enable ? k_TransparentCutout : k_Opaque);
                UnityMaterial.SetFloat(k_AlphaToMask, enable ? 1 : 0);
            }
        }

        /// <summary>
        /// Colors share the range-and-vector lookup with floats, so a type described there accepts
        /// either setter.
        /// </summary>
        void SetColor(StreamingMaterialPropertyType propertyType, Color value)
        {
            if (m_ResolvedPropertiesRangeAndVector.TryGetValue(propertyType, out var id))
            {
                UnityMaterial.SetColor(id, value);
            }
        }

        /// <summary>
        /// Enabling writes enable 1, cull 0, normal mode 0 and constants (-1,-1,-1,0). Disabling
        /// writes enable 0, cull 2, normal mode 1 and constants (1,1,-1,0). The keyword and the
        /// properties are switched together.
        /// </summary>
        void SetDoubleSided(bool enable)
        {
            if (enable)
            {
                UnityMaterial.EnableKeyword(k_DoubleSidedOn);
                SetDoubleSidedProperties(true, 0, 0, new Vector4(-1f, -1f, -1f, 0f));
            }
            else
            {
                UnityMaterial.DisableKeyword(k_DoubleSidedOn);
                SetDoubleSidedProperties(false, 2, 1, new Vector4(1f, 1f, -1f, 0f));
            }
        }

        void SetFloat(StreamingMaterialPropertyType propertyType, float value)
        {
            if (m_ResolvedPropertiesRangeAndVector.TryGetValue(propertyType, out var id))
            {
                UnityMaterial.SetFloat(id, value);
            }
        }

        /// <summary>
        /// Used for the mask, which carries no tiling or rotation; only the texture slot is
        /// written, and any existing tiling and rotation values stay as they are.
        /// </summary>
        void SetTexture(StreamingMaterialPropertyType propertyType, Texture texture)
        {
            if (m_ResolvedPropertiesTexture.TryGetValue(propertyType, out var resolvedTextureProperty))
            {
                UnityMaterial.SetTexture(resolvedTextureProperty.ID, texture);
            }
        }

        /// <summary>
        /// Writes the texture, its tiling vector and its rotation to IDs resolved from the same
        /// descriptor; all three writes are skipped together when the type is unknown.
        /// </summary>
        void SetTexture(StreamingMaterialPropertyType propertyType, Texture texture, Vector4 textureSt, float textureRotation)
        {
            if (m_ResolvedPropertiesTexture.TryGetValue(propertyType, out var resolvedTextureProperty))
            {
                UnityMaterial.SetTexture(resolvedTextureProperty.ID, texture);
                UnityMaterial.SetVector(resolvedTextureProperty.TextureScaleTiling, textureSt);
                UnityMaterial.SetFloat(resolvedTextureProperty.TextureRotation, textureRotation);
            }
        }

        /// <summary>
        /// doubleSidedGI is set to the same flag that is written to _DoubleSidedEnable.
        /// </summary>
        void SetDoubleSidedProperties(bool doubleSidedEnable, int cull, int doubleSidedNormalMode, Vector4 doubleSidedConstants)
        {
            UnityMaterial.SetFloat(k_DoubleSidedEnable, doubleSidedEnable ? 1 : 0);
            UnityMaterial.doubleSidedGI = doubleSidedEnable;
            UnityMaterial.SetFloat(k_Cull, cull);
            UnityMaterial.SetFloat(k_DoubleSidedNormalMode, doubleSidedNormalMode);
            UnityMaterial.SetVector(k_DoubleSidedConstants, doubleSidedConstants);
        }

        const string k_DoubleSidedOn = "_DOUBLESIDED_ON";
        const string k_AlphaTestOn = "_ALPHATEST_ON";
        const string k_RenderType = "RenderType";
        const string k_Opaque = "Opaque";
        const string k_TransparentCutout = "TransparentCutout";
        /// <summary>
        /// Fixed shader property IDs, resolved once for the type, for properties that the
        /// descriptor lists do not cover.
        /// </summary>
        static readonly int k_DoubleSidedEnable = Shader.PropertyToID("_DoubleSidedEnable");
        static readonly int k_Cull = Shader.PropertyToID("_Cull");
        static readonly int k_DoubleSidedNormalMode = Shader.PropertyToID("_DoubleSidedNormalMode");
        static readonly int k_DoubleSidedConstants = Shader.PropertyToID("_DoubleSidedConstants");
        static readonly int k_AlphaClip = Shader.PropertyToID("_AlphaClip");
        static readonly int k_AlphaToMask = Shader.PropertyToID("_AlphaToMask");

        bool m_Disposed;
        /// <summary>
        /// These dictionaries are filled only in the constructor; setters read them but never add
        /// entries, so the set of supported types is fixed for the material's lifetime.
        /// </summary>
        readonly Dictionary<StreamingMaterialPropertyType, int> m_ResolvedPropertiesRangeAndVector = new Dictionary<StreamingMaterialPropertyType, int>();
        readonly Dictionary<StreamingMaterialPropertyType, ResolvedProperty> m_ResolvedPropertiesTexture = new Dictionary<StreamingMaterialPropertyType, ResolvedProperty>();
        readonly Dictionary<StreamingMaterialPropertyType, int> m_ResolvedPropertiesMode = new Dictionary<StreamingMaterialPropertyType, int>();
    }
}
