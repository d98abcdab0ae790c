/*
 * Turns visibility and highlight changes on model instances into queued batches that a consumer
 * drains later. The Set methods write per-instance state into a shared InstanceStateCache, then
 * UpdateInternal takes that model's dirty render object ids, queues instance commands, post tasks
 * and render object commands, and raises OnUpdate with the same ids. Load, unload and visibility
 * callbacks only feed the cache. The three queues are filled here and emptied only through the
 * TryDequeue methods, so batches accumulate until a caller drains them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    class InstanceUpdater : IInstanceUpdater
    {
        public event Action<IEnumerable<RenderObjectId>> OnUpdate;

        
        public IMaskState GetMaskState(ModelStreamId modelId, InstanceId instanceId)
        {
            // Returns null when the cache holds no state for this model and instance pair.
            return m_Cache.GetState(modelId, instanceId)?.State;
        }

        public bool TryDequeueInstanceBatch(out ModifierInstanceBatch batch)
        {
            return m_QueueInstance.TryDequeue(out batch);
        }

        public bool TryDequeueRenderObjectBatch(out ModifierRenderObjectBatch batch)
        {
            return m_QueueRenderObject.TryDequeue(out batch);
        }

        public bool TryDequeuePostTasks(out IReadOnlyCollection<Func<Task>> actions)
        {
            return m_PostTasks.TryDequeue(out actions);
        }

        /// <summary>
        /// The instance batch covers every dirty instance in the cache, not just those tied to ids.
        /// Post tasks are collected before the render object batch, which removes ids from the
        /// dirty set.
        /// </summary>
        public void Enqueue(IReadOnlyCollection<RenderObjectId> ids)
        {
            if (m_Cache.InstancesDirty.Count > 0)
            {
                EnqueueInstancesBatch();
            }

            if (m_Cache.RenderObjectsDirty.Count > 0)
            {
                EnqueuePostTasks(ids);
                EnqueueRenderObjectsBatch(ids);
            }
        }

        void EnqueueInstancesBatch()
        {
            var allocateIdsByModelId = new Dictionary<ModelStreamId, List<InstanceId>>();
            var deallocateIdsByModelId = new Dictionary<ModelStreamId, List<InstanceId>>();
            var updateIdsByModelId = new Dictionary<ModelStreamId, List<InstanceId>>();

            var allocateInstanceDataByModelId = new Dictionary<ModelStreamId, List<InstanceData>>();
            var updateInstanceDataByModelId = new Dictionary<ModelStreamId, List<InstanceData>>();

            // Groups dirty instances by model, so each model gets at most one command of each
            // type.
            foreach (var instanceKey in m_Cache.InstancesDirty)
            {
                var state = m_Cache.GetState(instanceKey.ModelId, instanceKey.InstanceId);
                var command = state.CommandType;
                switch (command)
                {
                case CommandType.Allocate:
                    AddToDictionary(instanceKey.ModelId, instanceKey.InstanceId, allocateIdsByModelId);
                    // The instance data gathers the children of every root into one flat list.
                    var allocateInstanceData = new InstanceData(state.State, state.GeometricError, state.Roots.SelectMany(root => m_Cache.GetChildrenData(root)).ToList(), state.Roots);
                    // Switching to Update means a later dirty pass sends an update for this
                    // instance instead of allocating it again.
                    state.CommandType = CommandType.Update;
                    AddToDictionary(instanceKey.ModelId, allocateInstanceData, allocateInstanceDataByModelId);
                    break;
                case CommandType.Deallocate:
                    AddToDictionary(instanceKey.ModelId, instanceKey.InstanceId, deallocateIdsByModelId);
                    break;
                case CommandType.Update:
                    AddToDictionary(instanceKey.ModelId, instanceKey.InstanceId, updateIdsByModelId);
                    var updateInstanceData = new InstanceData(state.State, state.GeometricError, state.Roots.SelectMany(root => m_Cache.GetChildrenData(root)).ToList(), state.Roots);
                    AddToDictionary(instanceKey.ModelId, updateInstanceData, updateInstanceDataByModelId);
                    break;
                }
            }

            // Commands go in a fixed order: every Allocate, then every Deallocate, then every
            // Update. For example, A1 and A2 of model M being allocated and B of model N being
            // updated gives [Allocate(M,[A1,A2]), Update(N,[B])]. Id lists and data lists line up
            // by index because both are appended in the same loop pass.
            var instanceCommands = new List<InstanceCommand>();

            foreach (var pair in allocateIdsByModelId)
            {
                var (modelId, idList) = pair;
                instanceCommands.Add(InstanceCommand.Allocate(modelId, idList, allocateInstanceDataByModelId[modelId]));
            }

            foreach (var pair in deallocateIdsByModelId)
            {
                var (modelId, idList) = pair;
                instanceCommands.Add(InstanceCommand.Deallocate(modelId, idList));
            }

            foreach (var pair in updateIdsByModelId)
            {
                var (modelId, idList) = pair;
                instanceCommands.Add(InstanceCommand.Update(modelId, idList, updateInstanceDataByModelId[modelId]));
            }

            m_QueueInstance.Enqueue(new ModifierInstanceBatch(instanceCommands));
            // The dirty set is cleared only after the batch is queued, so the next call starts
            // from fresh changes.
            m_Cache.ClearInstancesDirty();
        }

        /// <summary>
        /// Creates the list the first time a key is seen, then appends.
        /// </summary>
        static void AddToDictionary<TKey, TValue>(TKey key, TValue value, IDictionary<TKey, List<TValue>> dictionary)
        {
            if (!dictionary.TryGetValue(key, out var list))
            {
                list = new List<TValue>();
                dictionary.Add(key, list);
            }
            list.Add(value);
        }

        /// <summary>
        /// Capacity is sized from the whole dirty set, although only ids found in both the set and
        /// ids become commands.
        /// </summary>
        void EnqueueRenderObjectsBatch(IEnumerable<RenderObjectId> ids)
        {
            var commandList = new List<RenderObjectCommand>(m_Cache.RenderObjectsDirty.Count);
            foreach (var id in ids)
            {
                // RemoveFromDirty returns false for ids that are not dirty, so a repeated id in
                // ids yields one command. Dirty ids missing from ids stay dirty for a later call.
                if (!m_Cache.RemoveFromDirty(id)) continue;

                // Each command uses the identity transform and carries the object's children from
                // the cache.
                var renderObjectData = new RenderObjectData(m_Cache.Models[id], double4x4.identity);

                foreach (var child in m_Cache.GetChildrenData(id))
                {
                    renderObjectData.AddChild(child);
                }

                commandList.Add(new RenderObjectCommand(CommandType.Update, id, renderObjectData, true));
            }

            // No batch is queued when nothing in ids was dirty.
            if (commandList.Count == 0)
            {
                return;
            }

            m_QueueRenderObject.Enqueue(new ModifierRenderObjectBatch(commandList));
        }
        
        private void EnqueuePostTasks(IEnumerable<RenderObjectId> ids)
        {
             // Empty collections are not queued, so every dequeued collection has at least one
             // task.
             var postTasksList = m_Cache.GetPostTasks(ids);
            if (postTasksList.Count > 0)
            {
                m_PostTasks.Enqueue(postTasksList);
            }
        }

        void IInstanceUpdater.OnLoad(RenderObjectId id, RenderObjectData data)
        {
            m_Cache.Load(id, data);
        }

        void IInstanceUpdater.OnUnload(RenderObjectId id)
        {
            m_Cache.Unload(id);
        }
        
        void IInstanceUpdater.OnUpdateVisibility(RenderObjectId id, bool visibility)
        {
            // The visibility flag is not used; the cache is only told that this id changed.
            m_Cache.Update(id);
        }

        void IInstanceUpdater.Update(ModelStreamId id)
        {
            if (id == ModelStreamId.None) return;
            UpdateInternal(id);
        }

        void UpdateInternal(ModelStreamId id)
        {
            if (id == ModelStreamId.None) return;
            
            // ToList materializes the ids once, so Enqueue and OnUpdate see the same list.
            // OnUpdate is raised even when the list is empty.
            var dirtyIds = m_Cache.GetDirtyRenderObjectIds(id).ToList();
            Enqueue(dirtyIds);
            OnUpdate?.Invoke(dirtyIds);
        }

        public void SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight)
        {
            SetHighlightInternal(modelStreamId, instances, highlight, null);
        }

        void IInstanceUpdater.SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight, Func<Task> func)
        {
            SetHighlightInternal(modelStreamId, instances, highlight, func);
        }

        void SetHighlightInternal(ModelStreamId modelId, IEnumerable<InstanceId> instances, Color32 highlight, Func<Task> func)
        {
            // ModelStreamId.None returns before the cache is touched, so nothing is marked dirty.
            if (modelId == ModelStreamId.None) return;

            // Each instance's highlight and the optional callback go into the cache, and one
            // update then flushes them all together.
            foreach (var instanceId in instances)
            {
                m_Cache.SetHighlight(modelId, instanceId, highlight, func);
            }
            
            UpdateInternal(modelId);
        }

        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility)
        {
            SetVisibilityInternal(modelStreamId, instances, visibility, null);
        }

        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Action completed)
        {
            // Wraps the Action as a Func<Task> that runs it and returns an already completed task.
            SetVisibilityInternal(modelStreamId, instances, visibility, () =>
            {
                completed();
                return Task.CompletedTask;
            });
        }

        void IInstanceUpdater.SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Func<Task> func)
        {
            SetVisibilityInternal(modelStreamId, instances, visibility, func);
        }

        void SetVisibilityInternal(ModelStreamId modelId, IEnumerable<InstanceId> instances, bool visibility, Func<Task> func)
        {
            if (modelId == ModelStreamId.None) return;
            
            foreach (var instanceId in instances)
            {
                // Visibility is stored as a byte: true becomes 255 and false becomes 0.
                m_Cache.SetVisibility(modelId, instanceId, visibility ? byte.MaxValue : (byte)0, func);
            }
            
            UpdateInternal(modelId);
        }

        /// <summary>
        /// Shared state read and written by every path; each queue holds batches in the order they
        /// were produced.
        /// </summary>
        readonly InstanceStateCache m_Cache = new InstanceStateCache();
        readonly Queue<ModifierInstanceBatch> m_QueueInstance = new Queue<ModifierInstanceBatch>();
        readonly Queue<ModifierRenderObjectBatch> m_QueueRenderObject = new Queue<ModifierRenderObjectBatch>();
        readonly Queue<IReadOnlyCollection<Func<Task>>> m_PostTasks = new Queue<IReadOnlyCollection<Func<Task>>>();
    }
}
