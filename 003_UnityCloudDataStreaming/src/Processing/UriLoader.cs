/*
 * Fetches a resource through the provider, picks a loader for it, and hands the response to either
 * a geometry loader or a hierarchy loader. A loader is chosen by the uri's declared type first,
 * then by the response content type, then by the file extension of the path. Each render object or
 * hierarchy node that is produced is recorded with the loader that made it, so each unload call
 * goes back to that same loader. Provider requests are throttled by a semaphore, but decoding runs
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.HierarchyLoader;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Processing
{
    /// <summary>
    /// Responsible for loading the relevant data from a uri.
    /// </summary>
    internal class UriLoader : IUriLoader
    {
        const int k_MaxParallelJobCount = 64;
        readonly IResourceProvider m_Provider;
        /// <summary>
        /// Keys are both DataType objects and mime-type strings that map to the same loader; Add
        /// throws on a duplicate key, so two registries claiming one type or mime type make
        /// construction fail.
        /// </summary>
        readonly Dictionary<object, ILoader> m_Loaders = new Dictionary<object, ILoader>();
        readonly Dictionary<RenderObjectData, IGeometryLoader> m_LoadedObjects = new ();
        readonly Dictionary<IHierarchyNode, IHierarchyLoader> m_LoadedNodes = new ();

        // The following semaphore is there to avoid too many job in parallel
        // as it is not taking any buffer in the data management it might crash
        readonly SemaphoreSlim m_Sync = new SemaphoreSlim(k_MaxParallelJobCount);

        public UriLoader(IResourceProvider provider, List<LoaderRegistry> loaders)
        {
            m_Provider = provider;
            foreach (var registry in loaders)
            {
                foreach (var type in registry.DataTypes)
                {
                    m_Loaders.Add(type, registry.Loader);
                    foreach (var mime in type.MimeTypes)
                    {
                        m_Loaders.Add(mime, registry.Loader);
                    }
                }
            }
        }

        /// <inheritdoc />
        public async Task<UriLoadResult> LoadAsync(DataUri uri, Uri baseUri, CancellationToken token)
        {
            // Only the provider request is held under the semaphore. If the wait is cancelled it
            // throws before acquiring, so no release is owed.
            await m_Sync.WaitAsync(token);
            IResourceResponse response;
            try
            {
                response = await m_Provider.Request(uri.Uri, token);
            }
            finally
            {
                // Released in finally so a failed or cancelled request still frees its slot for
                // the next of the 64.
                m_Sync.Release();
            }

            // A non-success status becomes a FileNotFoundException carrying the provider's error
            // text.
            if (!response.IsSuccessStatusCode)
                throw new FileNotFoundException(response.Error);

            var loader = GetLoader(uri, response);
            RenderObjectData renderObject = null;
            IHierarchyNode node = null;
            if (loader is IGeometryLoader geometryLoader)
            {
                renderObject = await geometryLoader.LoadAsync(response, baseUri, token);
                // A null result under cancellation is returned without being recorded, since there
                // is nothing to unload later.
                if (renderObject == null && token.IsCancellationRequested)
                    return new UriLoadResult(LoadCodes.None, renderObject, node, uri);

                // Remembers the producing loader so UnloadAsync can route the object back to it.
                m_LoadedObjects.Add(renderObject, geometryLoader);
            }
            else if(loader is IHierarchyLoader hierarchyLoader)
            {
                node = await hierarchyLoader.LoadAsync(response, baseUri, token);
                if (node == null && token.IsCancellationRequested)
                    return new UriLoadResult(LoadCodes.None, renderObject, node, uri);

                m_LoadedNodes.Add(node, hierarchyLoader);
            }
            else
            {
                ThrowHelper.ThrowNotSupportedException($"Unsupported loader type {loader.GetType()}.");
            }

            return new UriLoadResult(LoadCodes.None, renderObject, node, uri);
        }

        /// <inheritdoc />
        public Task UnloadAsync(RenderObjectData renderObject, CancellationToken token)
        {
            // The object must have come from LoadAsync and be unloaded once; otherwise no loader
            // is found and the call fails on a null loader.
            m_LoadedObjects.Remove(renderObject, out var loader);
            return loader.UnloadAsync(renderObject, token);
        }

        /// <inheritdoc />
        public Task UnloadAsync(IHierarchyNode hierarchy, CancellationToken token)
        {
            m_LoadedNodes.Remove(hierarchy, out var loader);
            return loader.UnloadAsync(hierarchy, token);
        }

        ILoader GetLoader(DataUri uri, IResourceResponse response)
        {
            string contentType = response.GetContentType();
            // Passes null magic numbers, so the magic-number search in TryGetLoader is not used on
            // this path.
            if (TryGetLoader(contentType, uri, null, out var loader))
                return loader;

            ThrowHelper.ThrowNotSupportedException($"Unsupported data type for {uri}.");
            return null;
        }
        bool TryGetLoader(string mimeType, DataUri uri, byte[] magicNumbers, out ILoader loader)
        {
            loader = null;
            // A type declared on the uri wins over whatever content type the server reports.
            if (uri.Type != null)
                m_Loaders.TryGetValue(uri.Type, out loader);
            if (loader == null)
                m_Loaders.TryGetValue(mimeType, out loader);

            if (loader == null)
            {
                var type = Decoding.DataType.GetByFileExtension(uri.Uri.LocalPath);
                m_Loaders.TryGetValue(type, out loader);
            }

            if (loader == null && magicNumbers != null)
            {
                // Scans only DataType keys and takes the first whose magic-number sequence equals
                // the given bytes exactly.
                loader = m_Loaders.FirstOrDefault(x =>
                    x.Key as DataType is { } type && type.MagicNumbers.Any(y => y.SequenceEqual(magicNumbers))).Value;
            }

            return loader != null;
        }
    }
}
