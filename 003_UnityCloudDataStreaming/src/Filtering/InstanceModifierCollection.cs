/*
 * Holds an ordered list of instance modifiers and drives them from an instance updater that queues
 * work by render object id. Processing enqueues the ids and drains one instance batch, passing
 * each allocate, deallocate or update command to every modifier in turn. It then drains one
 * render-object batch, building and applying a per-object index mask across each object tree, and
 * finally awaits any queued post tasks. The masks currently applied are tracked per render object,
 * so the previous mask is released when it is replaced and all of them are released on Dispose.
 * Updates raised by the instance updater are re-raised through this collection's own event.
 */
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Shading;

namespace Unity.Cloud.DataStreaming.Filtering
{
    /// <summary>
    /// Describes one queued instance operation for a model. Allocate and Update carry per-id data
    /// aligned by index with Ids, Deallocate carries none, and the atomic markers carry neither a
    /// model nor ids.
    /// </summary>
    struct InstanceCommand
    {
        public InstanceCommand(CommandType command, ModelStreamId modelId, IReadOnlyCollection<InstanceId> ids, List<InstanceData> data)
        {
            Command = command;
            ModelStreamId = modelId;
            Ids = ids;
            Data = data;
        }

        public CommandType Command { get; private set; }
        public ModelStreamId ModelStreamId { get; private set; }
        public IReadOnlyCollection<InstanceId> Ids { get; private set; }
        public List<InstanceData> Data { get; private set; }

        public static InstanceCommand Allocate(ModelStreamId modelId, IReadOnlyCollection<InstanceId> ids,
            List<InstanceData> data)
        {
            return new InstanceCommand(CommandType.Allocate, modelId, ids, data);
        }

        public static InstanceCommand Deallocate(ModelStreamId modelId, IReadOnlyCollection<InstanceId> ids)
        {
            return new InstanceCommand(CommandType.Deallocate, modelId, ids, null);
        }

        public static InstanceCommand Update(ModelStreamId modelId, IReadOnlyCollection<InstanceId> ids, List<InstanceData> data)
        {
            return new InstanceCommand(CommandType.Update, modelId, ids, data);
        }

        public static InstanceCommand BeginAtomic()
        {
            return new InstanceCommand(CommandType.BeginAtomic, default, null, null);
        }

        public static InstanceCommand EndAtomic()
        {
            return new InstanceCommand(CommandType.EndAtomic, default, null, null);
        }
    }

    /// <summary>
    /// Per-instance payload aligned by index with a command's Ids. Only GeometricError is read
    /// here, when the modifiers are driven.
    /// </summary>
    readonly struct InstanceData
    {
        public InstanceData(IMaskState state, float geometricError, IReadOnlyCollection<RenderObjectData> renderObjects, IReadOnlyCollection<RenderObjectId> roots)
        {
            State = state;
            GeometricError = geometricError;
            RenderObjects = renderObjects;
            Roots = roots;
        }

        public IMaskState State { get; }

        public float GeometricError { get; }

        public IReadOnlyCollection<RenderObjectData> RenderObjects { get; }

        public IReadOnlyCollection<RenderObjectId> Roots { get; }
    }

    sealed class InstanceModifierCollection : IInstanceModifierCollection, IReadOnlyCollection<InstanceModifier> // Hidden from API, do not expose.
    {
        // The ordered collection of instance modifiers.
        readonly List<InstanceModifier> m_Modifiers = new();

        /// <summary>
        /// Source of the queued batches, mask states and post tasks, and also handed to each
        /// modifier when it is added.
        /// </summary>
        public readonly InstanceUpdater InstanceUpdater = new();

        /// <summary>
        /// Masks currently bound to each render object's materials, kept so they can be released
        /// when replaced or on Dispose.
        /// </summary>
        readonly Dictionary<RenderObjectData, IndexMask> m_RenderObjectsToCleanup = new();

        public event Action<IEnumerable<RenderObjectId>> OnUpdate;

        readonly MaskGenerator m_MaskGenerator = null;

        public InstanceModifierCollection(StreamingMaterialFactory streamingMaterialFactory = null)
        {
            InstanceUpdater.OnUpdate += (ids) => { OnUpdate?.Invoke(ids); };
            // Without a factory or a mask material, m_MaskGenerator stays null, so mask creation
            // yields null and masks get cleared instead.
            Material maskMat = streamingMaterialFactory?.InstantiateSpecialMaterial(SpecialMaterialType.Mask);
            if (maskMat != null)
            {
                m_MaskGenerator = new MaskGenerator(maskMat);
            }
        }

        public void Add(InstanceModifier modifier)
        {
            modifier.SetInstanceUpdater(InstanceUpdater);
            m_Modifiers.Add(modifier);
        }

        public void Remove(InstanceModifier modifier)
        {
            // The updater is detached only if the modifier was actually in the list, so removing
            // an unknown modifier leaves it untouched.
            if (m_Modifiers.Remove(modifier))
            {
                modifier.SetInstanceUpdater(null);
            }
        }

        /// <summary>
        /// Each call drains at most one instance batch and one render-object batch, so ids enqueued
        /// elsewhere may be handled by a later call.
        /// </summary>
        internal async Task Process(IReadOnlyCollection<RenderObjectId> ids)
        {
            InstanceUpdater.Enqueue(ids);
            await ExecuteModifiers();
        }

        async Task ExecuteModifiers()
        {
            // Instance commands are fully awaited before any render-object masks are built, so the
            // masks read mask states after every modifier has handled the batch.
            await ExecuteInstanceBatch();
            await ExecuteRenderObjectBatch();
        }

        async Task ExecuteInstanceBatch()
        {
            if (!InstanceUpdater.TryDequeueInstanceBatch(out var batch))
            {
                return;
            }

            foreach (var command in batch.Commands)
            {
                // Pairs each id with the geometric error at the same index in Data, or 0 when Data
                // is null, as for Deallocate. For example, ids {a, b} with errors {1.5, 3} give
                // (a, 1.5) and (b, 3). The list is built once and shared by every modifier.
                var data = command.Ids.Select((t, i) => new InstanceGeometricErrorState(t, command.Data == null ? 0f : command.Data[i].GeometricError)).ToList();

                // Modifiers are awaited one at a time, in the order they were added, so each
                // command reaches all modifiers before the next command starts. Command types
                // other than the three handled make no modifier call.
                foreach (var modifier in m_Modifiers)
                {
                    if (command.Command == CommandType.Allocate)
                    {
                        await modifier.LoadAsync(command.ModelStreamId, data);
                    }
                    else if (command.Command == CommandType.Deallocate)
                    {
                        await modifier.UnloadAsync(command.ModelStreamId, data);
                    }
                    else if (command.Command == CommandType.Update)
                    {
                        await modifier.UpdateAsync(command.ModelStreamId, data);
                    }
                }
            }

        }

        async Task ExecuteRenderObjectBatch()
        {
            if(!InstanceUpdater.TryDequeueRenderObjectBatch(out var roBatch))
            {
                return;
            }

            foreach(var command in roBatch.Commands)
            {
                CreateAndApplyMasks(command.Data);
            }

            // Post tasks run only after a render-object batch was dequeued; if there is no such
            // batch, they stay queued.
            await ExecutePostTasks();
        }

        /// <summary>
        /// Each object with UnityIdData gets a newly created mask that replaces its previous one.
        /// </summary>
        void CreateAndApplyMasks(RenderObjectData data)
        {
            // Flatten render objects and apply masks.
            var queue = new Queue<RenderObjectData>();
            queue.Enqueue(data);
            // Traversal is breadth-first, and every descendant is visited, including those
            // without UnityIdData.
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();

                if (next.UnityIdData != null)
                {
                    // Mask state is looked up per instance id under this object's model id. With
                    // no generator, newMask is null, and ApplyMask then releases any old mask and
                    // clears the materials' mask.
                    IndexMask newMask = m_MaskGenerator?.CreateMask(next.UnityIdData.IndexTexture, next.UnityIdData.TexCoord, next.UnityIdData.Channels, next.UnityIdData.InstanceIds,
                        instanceId => InstanceUpdater.GetMaskState(next.ModelId, instanceId));
                    ApplyMask(next, newMask, next.UnityIdData.TexCoord);
                }

                if (next.Children != null)
                {
                    foreach (var child in next.Children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }

        async Task ExecutePostTasks()
        {
            if (InstanceUpdater.TryDequeuePostTasks(out var postTasks))
            {
                foreach (var t in postTasks)
                {
                    // Null entries are skipped, and the remaining tasks are awaited sequentially
                    // in dequeue order.
                    if (t != null)
                    {
                        await t();
                    }
                }
            }
        }

        // IReadOnlyCollection
        public IEnumerator<InstanceModifier> GetEnumerator() => m_Modifiers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int Count => m_Modifiers.Count;
        // End IReadOnlyCollection

        public void Dispose()
        {
            // Releases every tracked mask and then the generator; the materials' mask bindings are
            // not reset here.
            foreach (var (renderObject, mask) in m_RenderObjectsToCleanup)
            {
                ReleaseMask(mask);
            }
            m_RenderObjectsToCleanup.Clear();
            m_MaskGenerator?.Dispose();
        }

        static void ReleaseMask(IndexMask mask)
        {
            if(mask != null)
            {
                mask.ReleaseMask();
            }
        }

        void ApplyMask(RenderObjectData renderObject, IndexMask mask, float indexTexCoord)
        {
            // The old mask is released before the new one is stored, so each render object has at
            // most one tracked mask.
            if (m_RenderObjectsToCleanup.TryGetValue(renderObject, out var oldMask))
            {
                ReleaseMask(oldMask);
                m_RenderObjectsToCleanup.Remove(renderObject);
            }

            // A null mask is not tracked, which leaves nothing to release later.
            if (mask != null)
            {
                m_RenderObjectsToCleanup.Add(renderObject, mask);
            }

            // Every material of the object receives the same mask and texture coordinate,
            // including null, which clears the mask.
            foreach (var material in renderObject.Materials)
            {
                material.SetMask(mask, indexTexCoord);
            }
        }
    }
}
