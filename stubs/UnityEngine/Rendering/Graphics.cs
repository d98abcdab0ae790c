// Stand-in for part of the Unity engine: Graphics, UnityEngine.Rendering's CommandBuffer, RenderTargetIdentifier, AsyncGPUReadbackRequest and GraphicsSettings. Draws nothing: clears, blits and read-backs act on the targets' data.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Names a render target; here it holds the texture itself.</summary>
    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(Texture tex)
        {
            Texture = tex;
        }

        internal Texture Texture { get; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>The result of a read-back: the target's pixels at the time it ran.</summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height)
        {
            m_Data = data;
            this.width = width;
            this.height = height;
        }

        public bool done => true;

        public bool hasError => m_Data == null;

        public int width { get; }

        public int height { get; }

        /// <summary>
        /// The pixels row by row from the bottom: 4 bytes (r, g, b, a) each for ARGB32 targets, one
        /// float each for RFloat and Depth targets.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => NativeArray<T>.View(m_Data ?? Array.Empty<byte>(), 0, m_Data?.Length ?? 0);

        internal static AsyncGPUReadbackRequest Of(Texture texture)
        {
            var colors = texture.ReadableColors;
            byte[] data;
            var format = (texture as RenderTexture)?.format ?? RenderTextureFormat.ARGB32;
            if (format == RenderTextureFormat.ARGB32)
            {
                data = new byte[colors.Length * 4];
                for (var i = 0; i < colors.Length; i++)
                {
                    Color32 c = colors[i];
                    data[i * 4] = c.r;
                    data[i * 4 + 1] = c.g;
                    data[i * 4 + 2] = c.b;
                    data[i * 4 + 3] = c.a;
                }
            }
            else
            {
                data = new byte[colors.Length * 4];
                for (var i = 0; i < colors.Length; i++)
                {
                    BitConverter.GetBytes(colors[i].r).CopyTo(data, i * 4);
                }
            }

            return new AsyncGPUReadbackRequest(data, texture.width, texture.height);
        }
    }

    /// <summary>
    /// A recorded list of rendering commands, run by Graphics.ExecuteCommandBuffer. Meshes are not
    /// drawn; clears fill the current targets, blits copy pixels, read-backs call back at once with
    /// the target's data.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<Action<State>> m_Commands = new List<Action<State>>();

        internal sealed class State
        {
            public RenderTexture Color;
            public RenderTexture Depth;
        }

        public void Clear() => m_Commands.Clear();

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            m_Commands.Add(_ => { });
        }

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth)
        {
            m_Commands.Add(state =>
            {
                state.Color = color.Texture as RenderTexture;
                state.Depth = depth.Texture as RenderTexture;
            });
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            m_Commands.Add(state =>
            {
                state.Color?.Clear(false, clearColor, backgroundColor, depth);
                (state.Depth ?? state.Color)?.Clear(clearDepth, false, backgroundColor, depth);
            });
        }

        /// <summary>Recorded only: the stand-in rasterizes nothing.</summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
            m_Commands.Add(_ => { });
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
        {
            m_Commands.Add(_ => Graphics.CopyTexture(source.Texture, dest.Texture));
        }

        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback)
        {
            m_Commands.Add(_ => callback(AsyncGPUReadbackRequest.Of(src)));
        }

        public void Dispose() => m_Commands.Clear();

        internal void Execute()
        {
            var state = new State();
            foreach (var command in m_Commands.ToArray())
            {
                command(state);
            }
        }


    }

    /// <summary>Settings asset of a render pipeline; the pipeline is chosen by its type name.</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>The project's pipeline: a Universal pipeline asset unless the host sets another (or null for the built-in one).</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>The Universal render pipeline's asset, which the stand-in's project is set up with.</summary>
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
    }
}

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();

        /// <summary>Copies the source's pixels into the destination, scaled to its size; the material's shader is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => CopyTexture(source, dest);

        public static void Blit(Texture source, RenderTexture dest) => CopyTexture(source, dest);

        internal static void CopyTexture(Texture source, Texture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }

            dest.CopyScaled(source.ReadableColors, source.width, source.height);
        }
    }
}
