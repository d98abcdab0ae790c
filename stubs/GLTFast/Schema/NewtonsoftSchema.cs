// Stand-in for glTFast's Newtonsoft schema: the glTF JSON read with Newtonsoft.Json, keeping each "extensions" object raw so import add-ons can read their own extensions.
using System;
using System.Collections.Generic;
using GLTFast.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GLTFast.Newtonsoft.Schema
{
    /// <summary>
    /// An "extensions" object: each member's JSON is kept and converted on request, so a caller
    /// reads an extension into its own type.
    /// </summary>
    public class ExtensionsObject
    {
        [JsonExtensionData]
        internal IDictionary<string, JToken> Values = new Dictionary<string, JToken>();

        /// <summary>Names of the extensions present.</summary>
        public IEnumerable<string> Names => Values.Keys;

        /// <summary>
        /// Converts the member <paramref name="name"/> into <typeparamref name="T"/>. False when the
        /// member is absent; a member that does not fit the type throws.
        /// </summary>
        public bool TryGetValue<T>(string name, out T value)
        {
            if (Values.TryGetValue(name, out var token))
            {
                value = token.Type == JTokenType.Null ? default : token.ToObject<T>();
                return true;
            }

            value = default;
            return false;
        }
    }

    /// <summary>The top of a glTF file, with the parts the importer and its add-ons read.</summary>
    public class Root
    {
        [JsonProperty("asset")]
        public Asset Asset;

        public string[] extensionsUsed;

        public string[] extensionsRequired;

        public Mesh[] meshes = Array.Empty<Mesh>();

        public Material[] materials = Array.Empty<Material>();

        public ExtensionsObject extensions;
    }

    public class Asset
    {
        public string generator;

        public string version;
    }

    public class Mesh
    {
        public string name;

        public MeshPrimitive[] primitives = Array.Empty<MeshPrimitive>();
    }

    public class MeshPrimitive
    {
        /// <summary>-1 when the primitive uses the default material.</summary>
        public int material = -1;

        public ExtensionsObject extensions;
    }

    public class Material
    {
        public const string AlphaModeOpaque = "OPAQUE";
        public const string AlphaModeMask = "MASK";
        public const string AlphaModeBlend = "BLEND";

        public string name;

        public PbrMetallicRoughness pbrMetallicRoughness;

        public NormalTextureInfo normalTexture;

        public OcclusionTextureInfo occlusionTexture;

        public TextureInfo emissiveTexture;

        /// <summary>Linear RGB.</summary>
        public float[] emissiveFactor = { 0, 0, 0 };

        public string alphaMode = AlphaModeOpaque;

        public float alphaCutoff = 0.5f;

        public bool doubleSided;

        public ExtensionsObject extensions;
    }

    public class PbrMetallicRoughness
    {
        /// <summary>Linear RGBA.</summary>
        public float[] baseColorFactor = { 1, 1, 1, 1 };

        public TextureInfo baseColorTexture;

        public float metallicFactor = 1;

        public float roughnessFactor = 1;

        public TextureInfo metallicRoughnessTexture;
    }
}
