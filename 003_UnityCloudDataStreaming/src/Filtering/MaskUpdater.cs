/*
 * Keeps per-instance display state, visibility and highlight, for streamed render objects and
 * turns it into per-texture masks. UpdateMasksAsync is the main path. The cache applies render
 * object transitions and reports instance transitions. Every registered modifier then runs on the
 * main thread for the added, removed and changed instances of each model. After that, the cache's
 * batched render objects and callbacks are taken and reset, and masks are built into a swapper.
 * Modifiers get this object through SetInstanceUpdater, and the explicit IInstanceUpdater setters
 * route into the same cache. The mask generator is owned here and disposed with this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Shading;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    sealed class MaskUpdater : IMaskUpdater, IInstanceUpdater, IInstanceModifierCollection, IDisposable
    {
        readonly MaskGenerator m_MaskGenerator;
        readonly ITaskRunner m_Runner;

        /// <summary>
        /// Kept in registration order, which is the order ExecuteModifiersAsync calls them in.
        /// </summary>
        readonly List<InstanceModifier> m_Modifiers = new();
        /// <summary>
        /// Shared by the public setters, the modifier callbacks and mask generation, so all of them
        /// read and write one view of instance state.
        /// </summary>
        readonly DisplayedInstanceCache m_Cache = new();

        public MaskUpdater(MaskGenerator generator, ITaskRunner runner)
        {
            m_MaskGenerator = generator;
            m_Runner = runner;
        }

        public void Dispose()
        {
            m_MaskGenerator.Dispose();
        }

        public void Add(InstanceModifier modifier)
        {
            // Links the modifier to this updater before registering it; Remove clears the link
            // with null.
            modifier.SetInstanceUpdater(this);
            m_Modifiers.Add(modifier);
        }

        public void Remove(InstanceModifier modifier)
        {
            modifier.SetInstanceUpdater(null);
            // List.Remove drops only the first match, so a modifier added twice stays registered
            // once.
            m_Modifiers.Remove(modifier);
        }

        public void AddRenderObject(RenderObjectData renderObject)
        {
            m_Cache.AddRenderObject(renderObject);
        }

        public void RemoveRenderObject(RenderObjectData renderObject)
        {
            m_Cache.RemoveRenderObject(renderObject);
        }

        public void SetHighlight(
            ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight)
        {
            m_Cache.SetHighlight(modelStreamId, instances, highlight, null);
        }

        public void SetVisibility(
            ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility)
        {
            m_Cache.SetVisibility(modelStreamId, instances, visibility, null);
        }

        public void SetVisibility(
            ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Action completed)
        {
            // The completed action is kept by the cache; callbacks it collects come back from
            // GetBatchAndReset and are handed to the MaskSwapper.
            m_Cache.SetVisibility(modelStreamId, instances, visibility, completed);
        }

        /// <summary>
        /// The asynchronous follow-up is started when the masks applying the change are swapped
        /// in; the swap does not wait for the task it returns.
        /// </summary>
        void IInstanceUpdater.SetHighlight(
            ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight, Func<Task> func)
        {
            // Wraps func as an Action that starts it and drops the returned task; a null func
            // stays null so no callback is stored.
            m_Cache.SetHighlight(modelStreamId, instances, highlight, func == null ? null : () => func());
        }

        void IInstanceUpdater.SetVisibility(
            ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Func<Task> func)
        {
            m_Cache.SetVisibility(modelStreamId, instances, visibility, func == null ? null : () => func());
        }

        /// <summary>
        /// The render object hooks keyed by RenderObjectId are not served here: render objects come
        /// through AddRenderObject and RemoveRenderObject, and their display changes and mask
        /// updates through UpdateMasksAsync.
        /// </summary>
        void IInstanceUpdater.OnLoad(RenderObjectId id, RenderObjectData data)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.OnUnload(RenderObjectId id)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.OnUpdateVisibility(RenderObjectId id, bool visibility)
        {
            throw new NotSupportedException();
        }

        void IInstanceUpdater.Update(ModelStreamId id)
        {
            throw new NotSupportedException();
        }

        public async Task<IMaskSwapper> UpdateMasksAsync(List<RenderObjectTransition> renderObjects, CancellationToken token)
        {
            var instances = m_Cache.UpdateInstanceState(renderObjects);
            // Awaited before GetBatchAndReset so any changes modifiers push into the cache during
            // this pass are in place when the batch is read and cleared.
            await ExecuteModifiersAsync(instances, token);
            var (renderObjectData, callbacks) = m_Cache.GetBatchAndReset();
            // The caller receives the swapper and chooses when to apply it.
            return await GenerateMasksAsync(renderObjectData, callbacks, token);
        }

        Task ExecuteModifiersAsync(IEnumerable<InstanceTransition> instances, CancellationToken token)
        {
            // The whole modifier pass runs as one main-thread task and can be cancelled through
            // token.
            return m_Runner.Run(async () =>
            {
                // GroupBy keeps first-seen order, so transitions for models A, B, A give group A
                // with two entries, then group B. Each group is finished before the next starts.
                var groupedInstances = instances.GroupBy(x => x.Key.ModelId).ToList();
                foreach (var groupedInstance in groupedInstances)
                {
                    var added = groupedInstance
                        .Where(x => x.Type == InstanceTransitionType.Added)
                        .Select(x => new InstanceGeometricErrorState(x.Key.InstanceId, x.GeometricError))
                        .ToList();
                    var removed = groupedInstance
                        .Where(x => x.Type == InstanceTransitionType.Removed)
                        .Select(x => new InstanceGeometricErrorState(x.Key.InstanceId, x.GeometricError))
                        .ToList();
                    var changed = groupedInstance
                        .Where(x => x.Type == InstanceTransitionType.Changed)
                        .Select(x => new InstanceGeometricErrorState(x.Key.InstanceId, x.GeometricError))
                        .ToList();

                    // Every modifier loads additions before any unloads run, and unloads finish
                    // before updates. Each call is awaited, so modifiers never overlap, and empty
                    // lists are still passed.
                    foreach (var modifier in m_Modifiers)
                    {
                        await modifier.LoadAsync(groupedInstance.Key, added);
                    }

                    foreach (var modifier in m_Modifiers)
                    {
                        await modifier.UnloadAsync(groupedInstance.Key, removed);
                    }

                    foreach (var modifier in m_Modifiers)
                    {
                        await modifier.UpdateAsync(groupedInstance.Key, changed);
                    }
                }
            }, TaskConstraint.MainThread, token);
        }

        Task<MaskSwapper> GenerateMasksAsync(
            List<RenderObjectData> renderObjects, List<Action> callbacks, CancellationToken token)
        {
            // Mask creation runs on the main thread; the swapper pairs the masks with the batched
            // callbacks.
            return m_Runner.Run(() => new MaskSwapper(CreateMasks(renderObjects), callbacks), TaskConstraint.MainThread, token);
        }

        List<MaskSwap> CreateMasks(List<RenderObjectData> renderObjects)
        {
            // Walks each render object's tree breadth-first. Every node with UnityIdData gets a
            // fresh mask and one swap per material.
            var result = new List<MaskSwap>();
            foreach (var renderObject in renderObjects)
            {
                var queue = new Queue<RenderObjectData>();
                queue.Enqueue(renderObject);

                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();

                    if (node.UnityIdData != null)
                    {
                        // Mask state is looked up with the root render object's ModelId, not the
                        // node's, so every node in the tree is treated as part of the root's
                        // model.
                        var newMask = m_MaskGenerator.CreateMask(node.UnityIdData.IndexTexture, node.UnityIdData.TexCoord, node.UnityIdData.Channels, node.UnityIdData.InstanceIds, 
                            instanceId => m_Cache.GetMaskState((renderObject.ModelId, instanceId)));
                        // The cache records newMask for this node and returns the mask it
                        // replaces, which each swap carries alongside the new one.
                        var previousMask = m_Cache.GetPrevSetNextMask(renderObject, node, newMask);

                        foreach (var material in node.Materials)
                        {
                            // A node with three materials adds three swaps that share the same
                            // previous and new mask.
                            result.Add(new MaskSwap(previousMask, newMask, node.UnityIdData.TexCoord, material));
                        }
                    }

                    // A node whose Children is null ends its branch.
                    if (node.Children != null)
                    {
                        foreach (var child in node.Children)
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }
            return result;
        }
    }
}
