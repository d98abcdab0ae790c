// Stand-in for part of the Unity engine: MaterialPropertyBlock and a renderer's property block, kept as data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Per-renderer shader values that override the materials' (nothing is drawn; the values are kept).</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();

        public bool isEmpty => m_Floats.Count == 0;

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out var value) ? value : 0f;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void Clear() => m_Floats.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Floats.Clear();
            foreach (var pair in other.m_Floats)
            {
                m_Floats[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Each renderer's property block: GetPropertyBlock copies it out, SetPropertyBlock copies it in.</summary>
    public static class RendererPropertyBlockExtensions
    {
        static readonly ConditionalWeakTable<Renderer, MaterialPropertyBlock> k_Blocks = new ConditionalWeakTable<Renderer, MaterialPropertyBlock>();

        public static void GetPropertyBlock(this Renderer renderer, MaterialPropertyBlock properties) =>
            properties.CopyFrom(k_Blocks.GetValue(renderer, _ => new MaterialPropertyBlock()));

        public static void SetPropertyBlock(this Renderer renderer, MaterialPropertyBlock properties) =>
            k_Blocks.GetValue(renderer, _ => new MaterialPropertyBlock()).CopyFrom(properties ?? new MaterialPropertyBlock());

        public static bool HasPropertyBlock(this Renderer renderer) =>
            k_Blocks.TryGetValue(renderer, out var block) && !block.isEmpty;
    }
}
