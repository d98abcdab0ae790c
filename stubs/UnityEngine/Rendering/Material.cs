// Stand-in for part of the Unity engine: Material (properties kept in dictionaries by property id, keywords, tags) and Shader (names and property ids).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader name. The stand-in compiles no shaders, so Find knows every name: it returns the
    /// one Shader object kept for that name, creating it on first use.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> k_PropertyIds = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> k_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> k_GlobalFloats = new Dictionary<int, float>();

        Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            lock (k_Shaders)
            {
                if (!k_Shaders.TryGetValue(name, out var shader) || shader == null)
                {
                    shader = new Shader(name);
                    k_Shaders[name] = shader;
                }

                return shader;
            }
        }

        /// <summary>Id of a property name: the same for the same name for the whole run (null counts as the empty name).</summary>
        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            lock (k_PropertyIds)
            {
                if (!k_PropertyIds.TryGetValue(name, out var id))
                {
                    id = k_PropertyIds.Count + 1;
                    k_PropertyIds.Add(name, id);
                }

                return id;
            }
        }

        /// <summary>The name an id was made from (null for an unknown id).</summary>
        internal static string NameOfID(int nameID)
        {
            lock (k_PropertyIds)
            {
                foreach (var pair in k_PropertyIds)
                {
                    if (pair.Value == nameID)
                    {
                        return pair.Key;
                    }
                }

                return null;
            }
        }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);

        public static void SetGlobalFloat(int nameID, float value)
        {
            lock (k_GlobalFloats)
            {
                k_GlobalFloats[nameID] = value;
            }
        }

    }

    /// <summary>A shader with property values. Nothing is drawn; values set are read back unchanged.</summary>
    public class Material : Object
    {
        static readonly int k_MainTex = Shader.PropertyToID("_MainTex");

        Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        Dictionary<int, Color[]> m_ColorArrays = new Dictionary<int, Color[]>();
        HashSet<string> m_Keywords = new HashSet<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        /// <summary>A copy of <paramref name="source"/>: shader, name, every property value, keywords and tags.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            doubleSidedGI = source.doubleSidedGI;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Vectors = new Dictionary<int, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            m_ColorArrays = new Dictionary<int, Color[]>(source.m_ColorArrays);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public bool doubleSidedGI { get; set; }

        /// <summary>The "_MainTex" texture property.</summary>
        public Texture mainTexture
        {
            get => GetTexture(k_MainTex);
            set => SetTexture(k_MainTex, value);
        }

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out var value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        /// <summary>Integers are kept as floats, as the engine does.</summary>
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInt(string name) => (int)GetFloat(name);

        /// <summary>Colours and vectors share one store, as four floats.</summary>
        public void SetColor(int nameID, Color value) => m_Vectors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Vectors.TryGetValue(nameID, out var value) ? (Color)value : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out var value) ? value : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out var value) ? value : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        /// <summary>Names of the texture properties set on this material (the stand-in's shaders declare none of their own).</summary>
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (var id in m_Textures.Keys)
            {
                names.Add(Shader.NameOfID(id));
            }

            return names.ToArray();
        }

        /// <summary>Keeps a copy of the array; a later set replaces it whole.</summary>
        public void SetColorArray(int nameID, Color[] values) => m_ColorArrays[nameID] = (Color[])values.Clone();
        public void SetColorArray(string name, Color[] values) => SetColorArray(Shader.PropertyToID(name), values);
        public Color[] GetColorArray(int nameID) => m_ColorArrays.TryGetValue(nameID, out var values) ? (Color[])values.Clone() : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        /// <summary>
        /// The tag set on this material with SetOverrideTag; the stand-in's shaders declare no
        /// tags, so otherwise <paramref name="defaultValue"/>.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
            m_Tags.TryGetValue(tag, out var value) ? value : defaultValue;

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                m_Tags.Remove(tag);
            }
            else
            {
                m_Tags[tag] = val;
            }
        }

        internal override Object CloneObject() => new Material(this) { hideFlags = hideFlags };
    }
}
