using System;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// Material used for streamed geometry; a setter changes every renderable geometry sharing it.
    /// The internal setters have empty default bodies, so implementers may leave them out and calls
    /// to them then do nothing.
    /// </summary>
    public interface IStreamingMaterial : IDisposable
    {
        /// <summary>
        /// The underlying Unity material that the setters act on.
        /// </summary>
        UnityEngine.Material UnityMaterial { get; }
        
        /// <summary>
        /// Sets the albedo color <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md#pbrmetallicroughness">specification</a>
        /// used by all renderable geometries using this material.
        /// </summary>
        /// <param name="color">the albedo color.</param>
        public void SetAlbedoColor(UnityEngine.Color color);

        /// <summary>
        /// Sets the base color <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md#pbrmetallicroughness">texture</a>
        /// used by all renderable geometries using this material.
        /// </summary>
        /// <param name="texture">the texture.</param>
        /// <param name="textureSt">the texture scaling and scroll.</param>
        /// <param name="textureRotation">the texture rotation in degrees.</param>
        public void SetAlbedoTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L1687">alpha cutoff value</a> of the material.
        /// </summary>
        /// <param name="alphaCutoff">the alpha cutoff value. Range from 0 to 1.</param>
        public void SetAlphaCutoff(float alphaCutoff);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L317">alpha cutoff (alpha mask) mode</a> of the material.
        /// </summary>
        /// <param name="enableAlphaClip">if evaluates to true, alpha clipping (or alpha mask) is enabled.</param>
        public void SetEnableAlphaClip(bool enableAlphaClip);

        /// <summary>
        /// Sets whether the material is double sided.
        /// </summary>
        /// <param name="enableDoubleSided">if true, the material will be evaluated for both front and back sides. Default is false.</param>
        public void SetEnableDoubleSided(bool enableDoubleSided);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_clearcoat/README.md#reference-clearcoat">clearcoat factor</a> of the material.
        /// </summary>
        /// <param name="factor">the clearcoat factor. Range from 0 to 1.</param>
        public void SetClearcoatFactor(float factor);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_clearcoat/README.md#reference-clearcoatnormaltexture">clearcoat normal</a> <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a>
        /// of the material.
        /// </summary>
        /// <param name="texture">the normal texture.</param>
        /// <param name="textureSt">the normal texture scaling and scroll.</param>
        /// <param name="textureRotation">the normal texture rotation in degrees.</param>
        public void SetClearcoatNormalTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_clearcoat/README.md#reference-clearcoatroughnessfactor">clearcoat roughness factor</a> of the material.
        /// </summary>
        /// <param name="factor">the clearcoat roughness factor. Range from 0 to 1.</param>
        public void SetClearcoatRoughnessFactor(float factor);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_clearcoat/README.md#reference-clearcoatroughnesstexture">clearcoat roughness</a> <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the
        /// material.
        /// </summary>
        /// <param name="texture">the roughness texture.</param>
        /// <param name="textureSt">the roughness texture scaling and scroll.</param>
        /// <param name="textureRotation">the roughness texture rotation in degrees.</param>
        public void SetClearcoatRoughnessTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_clearcoat/README.md#reference-clearcoattexture">clearcoat</a> <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the clearcoat texture.</param>
        /// <param name="textureSt">the clearcoat texture scaling and scroll.</param>
        /// <param name="textureRotation">the clearcoat texture rotation in degrees.</param>
        public void SetClearcoatTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_specular/README.md#specular-color-texture">specular color</a>
        /// <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the specular color texture.</param>
        /// <param name="textureSt">the specular color texture scaling and scroll.</param>
        /// <param name="textureRotation">the specular color texture rotation in degrees.</param>
        internal void SetSpecularColorTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation) { }

        /// <summary>
        /// Sets the mask <a href="https://www.geeks3d.com/20050215/wow-the-tga-file-format-detailed-description/">texture </a>and sampling coordinates used by all renderable geometries using this material.
        /// </summary>
        /// <param name="texture">the mask texture.</param>
        public void SetMaskTexture(UnityEngine.Texture texture);

        /// <summary>
        /// Sets the mask sampling coordinates used by all renderable geometries using this material.
        /// </summary>
        /// <param name="textureCoord">the TGA texture coordinates index. Range from 0 to 7.</param>
        public void SetMaskTextureCoord(float textureCoord);

        /// <summary>
        /// Sets the scale <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L323">parameter </a>of the normal texture for all renderable geometries using this material.
        /// </summary>
        /// <param name="scale">the normal intensity.</param>
        public void SetNormalScale(float scale);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L327">normal </a><a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> used by all renderable geometries using this material.
        /// </summary>
        /// <param name="texture">the normal texture.</param>
        /// <param name="textureSt">the normal texture scaling and scroll.</param>
        /// <param name="textureRotation">the normal texture rotation in degrees.</param>
        public void SetNormalTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L203">metallic factor</a> used by all renderable geometries using this material.
        /// </summary>
        /// <param name="factor">the metallic factor. Range from 0 to 1.</param>
        public void SetMetallicFactor(float factor);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L204">roughness factor</a> used by all renderable geometries using this material.
        /// </summary>
        /// <param name="factor">the roughness factor. Range from 0 to 1.</param>
        public void SetRoughnessFactor(float factor);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L324">metallic/roughness </a><a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the metallic roughness texture.</param>
        /// <param name="textureSt">the metallic roughness texture scaling and scroll.</param>
        /// <param name="textureRotation">the metallic roughness texture rotation in degrees.</param>
        public void SetMetallicRoughnessTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L330">emissive factor</a> of the material.
        /// </summary>
        /// <param name="factor">the emissive factor. Accepted values are hue independent; any valid HDR color can be created.</param>
        public void SetEmissiveFactor(UnityEngine.Color factor);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L330">emissive </a><a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the emissive texture.</param>
        /// <param name="textureSt">the emissive texture scaling and scroll.</param>
        /// <param name="textureRotation">the emissive texture rotation in degrees.</param>
        public void SetEmissiveTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L335">occlusion strength</a> of the material.
        /// </summary>
        /// <param name="strength">the occlusion strength. Range from 0 to 1.</param>
        public void SetOcclusionStrength(float strength);

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L335">occlusion </a><a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the occlusion texture.</param>
        /// <param name="textureSt">the occlusion texture scaling and scroll.</param>
        /// <param name="textureRotation">the occlusion texture rotation in degrees.</param>
        public void SetOcclusionTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation);

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_specular/README.md#specular-factor-and-color">specular factor</a>
        /// used by all renderable geometries using this material.
        /// </summary>
        /// <param name="factor">the specular factor. Range from 0 to 1.</param>
        internal void SetSpecularFactor(float factor) { }

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_specular/README.md#specular-color-and-color-texture">specular color</a> used by all renderable geometries using
        /// this material.
        /// </summary>
        /// <param name="factor">the specular color. Accepted values are hue independent; any valid specular color can be created.</param>
        internal void SetSpecularColorFactor(UnityEngine.Color factor) { }

        /// <summary>
        /// Sets the <a
        /// href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_specular/README.md#specular-texture">specular</a> <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the specular texture.</param>
        /// <param name="textureSt">the specular texture scaling and scroll.</param>
        /// <param name="textureRotation">the specular texture rotation in degrees.</param>
        internal void SetSpecularTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_transmission/README.md#transmission-factor-and-texture">transmission factor</a> used by all renderable geometries using this material.
        /// </summary>
        /// <param name="factor">the transmission factor. Range from 0 to 1.</param>
        internal void SetTransmissionFactor(float factor) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_transmission/README.md#transmission-factor-and-texture">transmission </a><a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> of the material.
        /// </summary>
        /// <param name="texture">the transmission texture.</param>
        /// <param name="textureSt">the transmission texture scaling and scroll.</param>
        /// <param name="textureRotation">the transmission texture rotation in degrees.</param>
        internal void SetTransmissionTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_volume/README.md#properties">thickness factor</a> used by all renderable geometries using this material. It only affects the internal volume of the material.
        /// </summary>
        /// <param name="factor">the thickness factor.</param>
        internal void SetThicknessFactor(float factor) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_volume/README.md#properties">thickness</a> <a href="https://github.com/KhronosGroup/glTF/blob/main/specification/2.0/README.md?plain=1#L206">texture</a> used by all renderable geometries using this material. It only affects the internal volume of the material.
        /// </summary>
        /// <param name="texture">the material thickness texture.</param>
        /// <param name="textureSt">the material thickness texture scaling and scroll.</param>
        /// <param name="textureRotation">the material thickness texture rotation in degrees.</param>
        internal void SetThicknessTexture(UnityEngine.Texture texture, UnityEngine.Vector4 textureSt, float textureRotation) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_volume/README.md?plain=1#L66">attenuation distance</a> of the material. It only affects the internal volume of the material.
        /// </summary>
        /// <param name="distance">the attenuation distance. Accepted values are greater than 0.</param>
        internal void SetAttenuationDistance(float distance) { }

        /// <summary>
        /// Sets the <a href="https://github.com/KhronosGroup/glTF/blob/main/extensions/2.0/Khronos/KHR_materials_volume/README.md?plain=1#L66">attenuation color</a> of the material. It only affects the internal volume of the material.
        /// </summary>
        /// <param name="attenuation">the attenuation color. Accepted values are hue independent; any valid attenuation color can be created.</param>
        internal void SetAttenuationColor(UnityEngine.Color attenuation) { }
    }
}
