/*
 * Sets up and tracks the initial loading of model streams. InstantiateStreamAsync registers a URI
 * loader that combines glTF and HLOD content loaders for one model, then fetches that model's root
 * URI and hands a root node to the expansion provider. While that runs, a pending task for the
 * model is kept in m_LoadTasks. WaitModelsInitializedAsync and GetWorldBoundsAsync await those
 * tasks. DestroyStreamAsync unregisters the loader and drops the pending entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.GltfLoader;
using Unity.Cloud.DataStreaming.HierarchyLoader;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Scheduling;
using HierarchyLoaderFactory = Unity.Cloud.DataStreaming.HierarchyLoader.HierarchyLoaderFactory;
using LoaderRegistry = Unity.Cloud.DataStreaming.Decoding.LoaderRegistry;

namespace Unity.Cloud.DataStreaming.Runtime
{
    class StageManager : IStageManager
    {
        readonly StreamingMaterialFactory m_MaterialFactory;
        readonly INodeLoader m_NodeLoader;
        readonly IExpansionProvider m_ExpansionProvider;
        readonly ITaskRunner m_Runner;

        /// <summary>
        /// Maps a model ID to a task that completes when that model's initial load ends; an entry
        /// exists only while InstantiateStreamAsync for that ID is running.
        /// </summary>
        Dictionary<ModelStreamId, Task> m_LoadTasks = new();

        public StageManager(StreamingMaterialFactory materialFactory, INodeLoader nodeLoader,
            IExpansionProvider expansionProvider, ITaskRunner runner)
        {
            m_MaterialFactory = materialFactory;
            m_NodeLoader = nodeLoader;
            m_ExpansionProvider = expansionProvider;
            m_Runner = runner;
        }

        public async Task InstantiateStreamAsync(ModelSource source)
        {
            var registries = new List<LoaderRegistry>();
            var gltfLoader = new GltfContentLoader(source.Id, m_MaterialFactory, source.Provider, source.LightingType,
                source.TextureSettings);
            // HLOD work goes to the task runner with no constraint and no cancellation.
            var hlodLoader = new HlodContentLoader(source.Id, action => m_Runner.Run(action, TaskConstraint.None,
                CancellationToken.None));
            registries.Add(new LoaderRegistry(gltfLoader, gltfLoader.SupportedDataTypes));
            registries.Add(new LoaderRegistry(hlodLoader, hlodLoader.SupportedDataTypes));
            // Both registries feed one URI loader, which is registered under the model ID before
            // the root URI is fetched.
            var loader = ProcessingFactory.CreateUriLoader(source.Provider, registries);
            m_NodeLoader.AddUriLoader(source.Id, loader);

            // This task is only ever completed with a result and is never faulted, so awaiting it
            // never rethrows a load failure; any failure propagates out of this method instead.
            var tcs = new TaskCompletionSource<bool>();
            // Add throws if a load for the same ID is still pending, and by then the URI loader
            // has already been registered.
            m_LoadTasks.Add(source.Id, tcs.Task);

            // If fetching the root URI or adding the tileset throws, the task is still completed
            // and its entry removed, so no caller waits for a load that has ended.
            try
            {
                var uri = await source.UriGetter(CancellationToken.None);
                var uris = new UriCollection(new[] { uri }, null);
                // The base URI comes from the root URI and is passed along with the root node.
                var baseUri = uris.GetBaseUri();
                var node = HierarchyLoaderFactory.CreateNode(uri);
                await m_ExpansionProvider.AddRootTileset(source.Id, node, baseUri);
            }
            finally
            {
                // The entry is removed first: awaiting callers resume inside TrySetResult and would
                // otherwise find it still pending. The result value is ignored.
                m_LoadTasks.Remove(source.Id);
                tcs.TrySetResult(false);
            }
        }

        public Task DestroyStreamAsync(ModelStream stream)
        {
            m_NodeLoader.RemoveUriLoader(stream.Id);
            // With the entry gone, later WaitModelsInitializedAsync and GetWorldBoundsAsync calls
            // stop waiting for this model.
            m_LoadTasks.Remove(stream.Id);
            return Task.CompletedTask;
        }

        public async Task WaitModelsInitializedAsync()
        {
            // Loops because new loads can start during the await, and ToList takes a snapshot so
            // the dictionary is not enumerated while it changes. With nothing pending, the method
            // returns at once.
            while (m_LoadTasks.Count > 0)
            {
                await Task.WhenAll(m_LoadTasks.Select(x => x.Value).ToList());
            }
        }

        public async Task<List<ModelBounds>> GetWorldBoundsAsync(List<ModelStreamId> streamIds)
        {
            foreach (var streamId in streamIds)
            {
                // IDs that are not currently loading are not waited for, whether they already
                // finished or were never added.
                if (m_LoadTasks.TryGetValue(streamId, out var task))
                {
                    await task;
                }
            }

            // Bounds are read only after every listed pending load has ended.
            return m_ExpansionProvider.GetWorldBounds(streamIds);
        }
    }
}
