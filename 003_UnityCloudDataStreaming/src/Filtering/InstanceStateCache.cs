/*
 * Tracks which instances each loaded render object contains and keeps one pending state per
 * instance: a command type (Allocate, Update or Deallocate), the smallest geometric error among
 * the render objects that hold it, those render objects as its roots, its mask state, and optional
 * highlight and visibility callbacks. Load, Unload and Update change command types and mark the
 * touched instances and render objects dirty. The highlight and visibility setters change the mask
 * state and mark the instance's roots dirty. A consumer reads InstancesDirty and
 * RenderObjectsDirty, clears them with the Clear methods, and collects pending callbacks with
 * GetPostTasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;
namespace Unity.Cloud.DataStreaming.Filtering
{
    internal sealed class InstanceStateCache
    {
        /// <summary>
        /// Load, Unload and Update hold this lock for their whole body; the setters take it only
        /// while storing a callback or marking roots dirty.
        /// </summary>
        private readonly object m_Lock = new();
        /// <summary>
        /// Maps each loaded render object to its model stream, which is paired with its instance
        /// ids to build InstanceKey values.
        /// </summary>
        internal readonly Dictionary<RenderObjectId, ModelStreamId> Models = new();
        /// <summary>
        /// Instance ids from anywhere in the render object's data tree: the node's own ids first,
        /// then each child's, depth first.
        /// </summary>
        private readonly Dictionary<RenderObjectId, List<InstanceId>> m_Instances = new();
        /// <summary>
        /// Kept per render object so Unload can recompute an instance's minimum error over the
        /// roots it still has.
        /// </summary>
        private readonly Dictionary<RenderObjectId, float> m_GeometricError = new();
        /// <summary>
        /// Stored as data.Children with no copy, so the value can be null for a leaf.
        /// </summary>
        private readonly Dictionary<RenderObjectId, IReadOnlyCollection<RenderObjectData>> m_RenderObjects = new();
        /// <summary>
        /// No entry is removed anywhere in this class, so an instance left at Deallocate keeps its
        /// state and can be allocated again by a later Load.
        /// </summary>
        private readonly Dictionary<InstanceKey, InstanceState> m_States = new();
        /// <summary>
        /// Instances touched by Load, Unload or Update since the last ClearInstancesDirty; the
        /// highlight and visibility setters don't add to it.
        /// </summary>
        private readonly HashSet<InstanceKey> m_InstancesDirty = new();
        /// <summary>
        /// Render objects that were loaded, or whose instances changed highlight or visibility,
        /// since the last clear; Remove takes an unloaded id out.
        /// </summary>
        private readonly HashSet<RenderObjectId> m_RenderObjectsDirty = new();

        /// <summary>
        /// These properties return the live sets, so clearing them also empties what a caller
        /// already holds.
        /// </summary>
        public IReadOnlyCollection<InstanceKey> InstancesDirty => m_InstancesDirty;
        public IReadOnlyCollection<RenderObjectId> RenderObjectsDirty => m_RenderObjectsDirty;

        public void ClearInstancesDirty()
        {
            m_InstancesDirty.Clear();
        }

        public void ClearRenderObjectsDirty()
        {
            m_RenderObjectsDirty.Clear();
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a render object that isn't
        /// loaded, and the result can be null.
        /// </summary>
        public IReadOnlyCollection<RenderObjectData> GetChildrenData(RenderObjectId renderObject)
        {
            return m_RenderObjects[renderObject];
        }

        /// <summary>
        /// A deallocated instance still has a state here, with CommandType Deallocate; an instance
        /// that was never loaded throws KeyNotFoundException.
        /// </summary>
        public InstanceState GetState(ModelStreamId modelStream, InstanceId instance)
        {
            return m_States[new InstanceKey(modelStream, instance)];
        }

        /// <summary>
        /// Ids that aren't loaded are skipped. Keying both dictionaries by instance means that an
        /// instance reached through two render objects is counted once, and the second visit finds
        /// its callbacks already cleared.
        /// </summary>
        public IReadOnlyCollection<Func<Task>> GetPostTasks(IEnumerable<RenderObjectId> ids)
        {
            var onHighlight = new Dictionary<InstanceKey, Func<Task>>();
            var onVisibility = new Dictionary<InstanceKey, Func<Task>>();

            foreach (var id in ids)
            {
                if (!m_Instances.TryGetValue(id, out var instances))
                {
                    continue;
                }

                var modelStream = Models[id];
                foreach (var instanceId in instances)
                {
                    var instance = new InstanceKey(modelStream, instanceId);
                    if (!m_States.TryGetValue(instance, out var state))
                    {
                        continue;
                    }

                    GetPostTasks(state, instance, onHighlight, onVisibility);
                }
            }

            // Highlight callbacks come first, then visibility callbacks. Union drops a delegate
            // equal to one already listed, so a callback given to both setters of an instance runs
            // once.
            return onHighlight.Values.Union(onVisibility.Values).ToList();
        }

        /// <summary>
        /// Each callback moves into the dictionary and is set to null on the state, so any callback
        /// is handed out by at most one GetPostTasks call.
        /// </summary>
        private static void GetPostTasks(InstanceState state, InstanceKey instance,
            IDictionary<InstanceKey, Func<Task>> onHighlight, IDictionary<InstanceKey, Func<Task>> onVisibility)
        {
            if (state.OnHighlight != null)
            {
                onHighlight[instance] = state.OnHighlight;
                state.OnHighlight = null;
            }

            if (state.OnVisibility != null)
            {
                onVisibility[instance] = state.OnVisibility;
                state.OnVisibility = null;
            }
        }

        /// <summary>
        /// Recursive and lazy. For example, a node with ids [1] and one child with ids [2, 3]
        /// yields 1, 2, 3. A node whose UnityIdData is null adds no ids but is still descended
        /// into.
        /// </summary>
        private IEnumerable<InstanceId> GetInstances(RenderObjectData data)
        {
            foreach (var instanceId in data.UnityIdData?.InstanceIds ?? Array.Empty<InstanceId>())
            {
                yield return instanceId;
            }

            if (data.Children == null)
            {
                yield break;
            }

            foreach (var instanceId in data.Children.SelectMany(GetInstances))
            {
                yield return instanceId;
            }
        }

        /// <summary>
        /// Lazily filters the live dirty set, so materialize the result before calling
        /// RemoveFromDirty on its items; changing a HashSet while it is enumerated throws.
        /// </summary>
        internal IEnumerable<RenderObjectId> GetDirtyRenderObjectIds(ModelStreamId id)
        {
            return RenderObjectsDirty.Where(renderObject => Models[renderObject] == id);
        }

        /// <summary>
        /// Records the render object and marks it and each of its instances dirty; a new instance
        /// starts as Allocate.
        /// </summary>
        public void Load(RenderObjectId id, RenderObjectData data)
        {
            lock (m_Lock)
            {
                // ToList walks the tree once, and the same list is both stored and iterated below.
                var instanceIds = GetInstances(data).ToList();
                m_Instances[id] = instanceIds;
                m_RenderObjects[id] = data.Children;
                m_GeometricError[id] = data.GeometricError;
                Models[id] = data.ModelId;
                m_RenderObjectsDirty.Add(id);

                foreach (var instanceId in instanceIds)
                {
                    var instance = new InstanceKey(data.ModelId, instanceId);
                    m_InstancesDirty.Add(instance);
                    if (m_States.TryGetValue(instance, out var state))
                    {
                        // An instance not yet allocated keeps Allocate, so the first command it
                        // gets still creates it. A deallocated one is allocated again at this
                        // load's level, without the error of its earlier loads.
                        if (state.CommandType == CommandType.Deallocate)
                        {
                            state.CommandType = CommandType.Allocate;
                            state.GeometricError = data.GeometricError;
                        }
                        else if (state.CommandType != CommandType.Allocate)
                        {
                            state.CommandType = CommandType.Update;
                        }

                        // The instance takes the lower error of its roots. For example, an
                        // instance at 0.5 loaded again under a root at 0.2 becomes 0.2. On the
                        // Deallocate path the error was just reset, so it ends at this load's
                        // value.
                        state.GeometricError = Math.Min(data.GeometricError, state.GeometricError);
                        state.Roots.Add(id);
                        continue;
                    }

                    // First sighting: this render object is the only root, and the default mask
                    // state is fully visible with no highlight.
                    m_States[instance] = new InstanceState
                    {
                        CommandType = CommandType.Allocate,
                        GeometricError = data.GeometricError,
                        Roots = new List<RenderObjectId> { id },
                        State = new MaskState(),
                    };
                }
            }
        }

        /// <summary>
        /// The id must be loaded, or the indexers throw. An instance left with no roots becomes
        /// Deallocate. Otherwise it becomes Update with its error recomputed over the remaining
        /// roots; for example, roots at 0.2 (unloaded) and 0.8 give 0.8. An instance still at
        /// Allocate keeps both its command and its error.
        /// </summary>
        public void Unload(RenderObjectId id)
        {
            lock (m_Lock)
            {
                var modelStream = Models[id];
                foreach (var instanceId in m_Instances[id])
                {
                    var instance = new InstanceKey(modelStream, instanceId);
                    m_InstancesDirty.Add(instance);
                    var state = m_States[instance];
                    state.Roots.Remove(id);
                    if (state.Roots.Count == 0)
                    {
                        state.CommandType = CommandType.Deallocate;
                    }
                    else if (state.CommandType != CommandType.Allocate)
                    {
                        state.CommandType = CommandType.Update;
                        state.GeometricError = state.Roots.Select(root => m_GeometricError[root]).Min();
                    }
                }

                // Runs after the loop, because the loop reads this render object's model and
                // instance list.
                Remove(id);
            }
        }

        /// <summary>
        /// Drops every per-render-object entry, including its dirty flag, so an unloaded id isn't
        /// reported dirty; instance states stay.
        /// </summary>
        private void Remove(RenderObjectId id)
        {
            m_Instances.Remove(id);
            m_GeometricError.Remove(id);
            m_RenderObjects.Remove(id);
            m_RenderObjectsDirty.Remove(id);
            Models.Remove(id);
        }

        /// <summary>
        /// Returns whether the id was dirty, so a caller can take one render object's flag without
        /// clearing the others.
        /// </summary>
        internal bool RemoveFromDirty(RenderObjectId id)
        {
            return m_RenderObjectsDirty.Remove(id);
        }

        /// <summary>
        /// Marks the instances of an already loaded render object for Update, unless they are still
        /// waiting for Allocate. It neither marks the render object dirty nor changes geometric
        /// errors.
        /// </summary>
        public void Update(RenderObjectId id)
        {
            lock (m_Lock)
            {
                var modelStream = Models[id];
                foreach (var instanceId in m_Instances[id])
                {
                    var instance = new InstanceKey(modelStream, instanceId);
                    m_InstancesDirty.Add(instance);
                    var state = m_States[instance];
                    if (state.CommandType != CommandType.Allocate)
                    {
                        state.CommandType = CommandType.Update;
                    }
                }
            }
        }

        /// <summary>
        /// The callback is stored only after the highlight has been applied, and it waits until
        /// GetPostTasks drains it. A newer callback replaces one not yet drained, and a null func
        /// leaves any earlier one in place.
        /// </summary>
        public void SetHighlight(ModelStreamId modelStream, InstanceId instance, Color32 highlight,
            Func<Task> func)
        {
            SetHighlight(modelStream, instance, highlight);
            if (func != null)
            {
                var key = new InstanceKey(modelStream, instance);
                lock (m_Lock)
                {
                    m_States[key].OnHighlight = func;
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException for an instance that was never loaded. Every root of the
        /// instance is marked dirty so consumers of RenderObjectsDirty see the change.
        /// </summary>
        public void SetHighlight(ModelStreamId modelStream, InstanceId instance, Color32 highlight)
        {
            var key = new InstanceKey(modelStream, instance);
            if (!m_States.TryGetValue(key, out var state))
            {
                throw new ArgumentException(
                    $"{nameof(modelStream)} {modelStream} - {nameof(instance)} {instance} highlight state cannot be modified since it is not loaded.");
            }

            state.State.SetHighlight(highlight);
            lock (m_Lock)
            {
                foreach (var renderObject in state.Roots)
                {
                    m_RenderObjectsDirty.Add(renderObject);
                }
            }
        }

        /// <summary>
        /// Same pattern as the highlight overload: the visibility is applied first, then a non-null
        /// callback is stored for GetPostTasks.
        /// </summary>
        public void SetVisibility(ModelStreamId modelStream, InstanceId instance, byte visibility,
            Func<Task> func)
        {
            SetVisibility(modelStream, instance, visibility);
            if (func != null)
            {
                var key = new InstanceKey(modelStream, instance);
                lock (m_Lock)
                {
                    m_States[key].OnVisibility = func;
                }
            }
        }
        
        /// <summary>
        /// Visibility 0 hides the instance and 255 (MaskState.DefaultVisibility) is the default;
        /// the roots are marked dirty as for highlights.
        /// </summary>
        public void SetVisibility(ModelStreamId modelStream, InstanceId instance, byte visibility)
        {
            var key = new InstanceKey(modelStream, instance);
            if (!m_States.TryGetValue(key, out var state))
            {
                throw new ArgumentException(
                    $"{nameof(modelStream)} {modelStream} - {nameof(instance)} {instance} visibility state cannot be modified since it is not loaded.");
            }

            state.State.SetVisibility(visibility);
            lock (m_Lock)
            {
                foreach (var renderObject in state.Roots)
                {
                    m_RenderObjectsDirty.Add(renderObject);
                }
            }
        }

        internal readonly partial struct InstanceKey: IEquatable<InstanceKey>
        {
            /// <summary>
            /// Equality and hashing use both fields, so the same instance id in two model streams
            /// gives two distinct keys.
            /// </summary>
            public readonly InstanceId InstanceId;
            public readonly ModelStreamId ModelId;

            public InstanceKey(ModelStreamId modelStream, InstanceId instance)
            {
                InstanceId = instance;
                ModelId = modelStream;
            }

            public bool Equals(InstanceKey other)
            {
                return InstanceId == other.InstanceId && ModelId == other.ModelId;
            }

            public override bool Equals(object obj)
            {
                return obj is InstanceKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(InstanceId, ModelId);
            }

            public static bool operator ==(InstanceKey left, InstanceKey right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(InstanceKey left, InstanceKey right)
            {
                return !left.Equals(right);
            }
        }
    }
}
