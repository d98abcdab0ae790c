/*
 * Keeps three pools of GOBaseRenderer, one each for mesh, empty node and light renderers, all
 * allocated under a common parent Transform. GetObject chooses the pool from the
 * PresenterObjectType, while ReleaseObject chooses it from the renderer's runtime type and then
 * reparents the renderer to the pool parent. Hierarchy and model-root release are delegated to the
 * renderer, together with the destroy callback given at construction.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Objects pool for single rendering renderer.
    /// </summary>
    internal sealed class RendererPool : IDisposable
    {
        /// <summary>
        /// Names given to newly allocated renderers: mesh renderers get the child name, and empty
        /// nodes get the plain one.
        /// </summary>
        public const string AvailableChildRenderer = "Available Child Renderer";
        public const string AvailableRenderer = "Available Renderer";
        public const string AvailableLightRenderer = "Available Light Renderer";

        /// <summary>
        /// The same queue is passed to every ReleaseRecursive call.
        /// </summary>
        private readonly Queue<GOBaseRenderer> m_DisposeQueue = new Queue<GOBaseRenderer>();
        private readonly StreamingObjectPool<GOBaseRenderer> m_EmptyNodeRendererPool;
        private readonly StreamingObjectPool<GOBaseRenderer> m_GOMeshRendererPool;
        private readonly StreamingObjectPool<GOBaseRenderer> m_LightRendererPool;
        private readonly Transform m_Parent;
        /// <summary>
        /// Callback handed to the renderer release methods.
        /// </summary>
        private readonly Action<GOBaseRenderer> m_OnDestroy;

        public RendererPool(Transform parent, Action<GOBaseRenderer> onDestroy)
        {
            m_Parent = parent;
            m_OnDestroy = onDestroy;

            // Each pool gets its own allocator, plus the shared dispose callback and the no-op
            // enable and disable callbacks.
            m_EmptyNodeRendererPool = new StreamingObjectPool<GOBaseRenderer>(() => AllocateRenderer_Empty(parent),
                DisposeRenderer, OnEnableRenderer, OnDisableRenderer);

            m_GOMeshRendererPool = new StreamingObjectPool<GOBaseRenderer>(() => AllocateRenderer(parent),
                DisposeRenderer, OnEnableRenderer, OnDisableRenderer);

            m_LightRendererPool = new StreamingObjectPool<GOBaseRenderer>(() => AllocateRenderer_Light(parent),
                DisposeRenderer, OnEnableRenderer, OnDisableRenderer);
        }

        private static GOBaseRenderer AllocateRenderer(Transform parent)
        {
            return new GOMeshRenderer { Name = AvailableChildRenderer, Parent = parent };
        }

        private static GOBaseRenderer AllocateRenderer_Empty(Transform parent)
        {
            return new GONodeRenderer { Name = AvailableRenderer, Parent = parent };
        }

        private static GOBaseRenderer AllocateRenderer_Light(Transform parent)
        {
            return new GOLightRenderer { Name = AvailableLightRenderer, Parent = parent };
        }

        /// <summary>
        /// Disposes all three pools; DisposeRenderer is the callback each pool was given for
        /// disposing renderers.
        /// </summary>
        public void Dispose()
        {
            m_GOMeshRendererPool.Dispose();
            m_EmptyNodeRendererPool.Dispose();
            m_LightRendererPool.Dispose();
        }

        private static void DisposeRenderer(GOBaseRenderer renderer)
        {
            renderer.Dispose();
        }

        /// <summary>
        /// Taking or returning a renderer needs no extra work here.
        /// </summary>
        private static void OnDisableRenderer(GOBaseRenderer renderer)
        {}

        private static void OnEnableRenderer(GOBaseRenderer renderer)
        {}

        /// <summary>
        /// Empty and any unlisted type fall through to the node pool. For example, Light goes to
        /// the light pool and Mesh goes to the mesh pool.
        /// </summary>
        public GOBaseRenderer GetObject(PresenterObjectType type)
        {
            GOBaseRenderer renderer;
            switch (type)
            {
                case PresenterObjectType.Mesh:
                    renderer = m_GOMeshRendererPool.GetObject();
                    break;
                case PresenterObjectType.Light:
                    renderer = m_LightRendererPool.GetObject();
                    break;
                default:
                    renderer = m_EmptyNodeRendererPool.GetObject();
                    break;
            }

            return renderer;
        }

        public void ReleaseHierarchy(GOBaseRenderer obj)
        {
            obj.ReleaseRecursive(m_DisposeQueue, m_OnDestroy);
        }

        public void ReleaseModelRoot(GOBaseRenderer obj)
        {
            obj.Release(m_OnDestroy);
        }

        /// <summary>
        /// Any renderer that is neither a node nor a light goes to the mesh pool. Reparenting after
        /// release keeps idle renderers under the pool parent.
        /// </summary>
        public void ReleaseObject(GOBaseRenderer renderer)
        {
            if (renderer is GONodeRenderer)
            {
                m_EmptyNodeRendererPool.ReleaseObject(renderer);
            }
            else if (renderer is GOLightRenderer)
            {
                m_LightRendererPool.ReleaseObject(renderer);
            }
            else
            {
                m_GOMeshRendererPool.ReleaseObject(renderer);
            }

            renderer.Parent = m_Parent;
        }
    }
}
