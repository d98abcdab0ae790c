// Stand-in for glTFast's material generation: engine materials with the lit or unlit shader's properties set from a glTF material.
using System;
using UnityEngine;
using SchemaMaterial = GLTFast.Newtonsoft.Schema.Material;

namespace GLTFast.Materials
{
    /// <summary>Makes the engine material of a glTF material.</summary>
    public interface IMaterialGenerator
    {
        Material GetDefaultMaterial();

        /// <summary><paramref name="getTexture"/> gives the engine texture of a glTF texture index (or null).</summary>
        Material GenerateMaterial(SchemaMaterial source, Func<int, Texture2D> getTexture);
    }

    /// <summary>
    /// Lit materials (unlit with KHR_materials_unlit) with base colour, metallic, smoothness
    /// (1 - roughness), normal, occlusion and emission properties and their maps; MASK sets the
    /// cutoff and alpha test, BLEND a transparent surface, and double-sided materials cull nothing.
    /// </summary>
    public class DefaultMaterialGenerator : IMaterialGenerator
    {
        const string k_LitShader = "Universal Render Pipeline/Lit";
        const string k_UnlitShader = "Universal Render Pipeline/Unlit";

        public Material GetDefaultMaterial()
        {
            return new Material(Shader.Find(k_LitShader)) { name = "glTF Default" };
        }

        public Material GenerateMaterial(SchemaMaterial source, Func<int, Texture2D> getTexture)
        {
            var unlit = source.extensions != null && source.extensions.TryGetValue<object>("KHR_materials_unlit", out _);
            var material = new Material(Shader.Find(unlit ? k_UnlitShader : k_LitShader)) { name = source.name ?? "glTF Material" };
            var pbr = source.pbrMetallicRoughness ?? new Newtonsoft.Schema.PbrMetallicRoughness();
            var c = pbr.baseColorFactor;
            material.SetColor("_BaseColor", new Color(c[0], c[1], c[2], c[3]));
            SetTexture(material, "_BaseMap", pbr.baseColorTexture, getTexture);
            material.SetFloat("_Metallic", pbr.metallicFactor);
            material.SetFloat("_Smoothness", 1 - pbr.roughnessFactor);
            SetTexture(material, "_MetallicGlossMap", pbr.metallicRoughnessTexture, getTexture);
            if (SetTexture(material, "_BumpMap", source.normalTexture, getTexture))
            {
                material.SetFloat("_BumpScale", source.normalTexture.scale);
            }

            if (SetTexture(material, "_OcclusionMap", source.occlusionTexture, getTexture))
            {
                material.SetFloat("_OcclusionStrength", source.occlusionTexture.strength);
            }

            var e = source.emissiveFactor;
            material.SetColor("_EmissionColor", new Color(e[0], e[1], e[2], 1));
            SetTexture(material, "_EmissionMap", source.emissiveTexture, getTexture);

            switch (source.alphaMode)
            {
                case SchemaMaterial.AlphaModeMask:
                    material.SetFloat("_Cutoff", source.alphaCutoff);
                    material.SetFloat("_AlphaClip", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.SetOverrideTag("RenderType", "TransparentCutout");
                    break;
                case SchemaMaterial.AlphaModeBlend:
                    material.SetFloat("_Surface", 1);
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.renderQueue = 3000;
                    break;
            }

            material.SetFloat("_Cull", source.doubleSided ? 0 : 2);
            material.doubleSidedGI = source.doubleSided;
            return material;
        }

        static bool SetTexture(Material material, string property, Schema.TextureInfo info, Func<int, Texture2D> getTexture)
        {
            var texture = info != null ? getTexture(info.index) : null;
            if (texture == null)
            {
                return false;
            }

            material.SetTexture(property, texture);
            return true;
        }
    }
}
