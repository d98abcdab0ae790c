using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    /// <summary>
    /// Tracks, per registered render object, the instances its tree holds and whether it is
    /// displayed, and, per instance, its mask state and the displayed render objects holding it.
    /// An instance is displayed while at least one displayed render object holds it; its geometric
    /// error is the finest among those. Render objects whose masks must be rebuilt are collected
    /// until the next batch, and each keeps the masks currently set on its nodes.
    /// </summary>
    internal sealed class DisplayedInstanceCache
    {
        sealed class RenderObjectEntry
        {
            public RenderObjectEntry(InstanceStateCache.InstanceKey[] instances, float geometricError)
            {
                Instances = instances;
                GeometricError = geometricError;
            }

            public InstanceStateCache.InstanceKey[] Instances { get; }
            public float GeometricError { get; }
            public bool IsDisplayed { get; set; }

            /// <summary>
            /// The mask set on each node of the tree; nodes with no mask have no entry.
            /// </summary>
            public Dictionary<RenderObjectData, IndexMask> Masks { get; } = new();
        }

        sealed class InstanceEntry
        {
            public MaskState State { get; } = new();

            /// <summary>
            /// Registered render objects holding the instance, displayed or not.
            /// </summary>
            public List<RenderObjectData> RenderObjects { get; } = new();

            public List<RenderObjectData> Displayed { get; } = new();

            /// <summary>
            /// What the last transitions told the modifiers: displayed or not, and at which error.
            /// </summary>
            public bool IsReported { get; set; }
            public float ReportedGeometricError { get; set; }
        }

        /// <summary>
        /// Every member takes it: render objects are added and removed by the loader, masks are
        /// created on the main thread, and modifiers or the application set states at any time.
        /// </summary>
        readonly object m_Lock = new();
        readonly Dictionary<RenderObjectData, RenderObjectEntry> m_RenderObjects = new();

        /// <summary>
        /// States are kept when the last render object holding an instance goes, so a later load
        /// shows the instance as it was left.
        /// </summary>
        readonly Dictionary<InstanceStateCache.InstanceKey, InstanceEntry> m_Instances = new();
        readonly HashSet<InstanceStateCache.InstanceKey> m_InstancesChanged = new();
        readonly HashSet<RenderObjectData> m_RenderObjectsDirty = new();
        List<Action> m_Callbacks = new();

        /// <summary>
        /// Instances are read from every node of the tree under the root's model; None ids mark
        /// pixels without an instance and are skipped. The object starts hidden.
        /// </summary>
        public void AddRenderObject(RenderObjectData renderObject)
        {
            var instances = GetInstances(renderObject)
                .Where(instanceId => instanceId != InstanceId.None)
                .Select(instanceId => new InstanceStateCache.InstanceKey(renderObject.ModelId, instanceId))
                .Distinct()
                .ToArray();

            lock (m_Lock)
            {
                // Dictionary.Add throws if the render object is registered twice.
                m_RenderObjects.Add(renderObject, new RenderObjectEntry(instances, renderObject.GeometricError));
                foreach (var key in instances)
                {
                    GetOrCreateInstance(key).RenderObjects.Add(renderObject);
                }
            }
        }

        /// <summary>
        /// A render object removed while displayed stops holding its instances; those left with
        /// no displayed holder are reported removed by the next UpdateInstanceState. The masks
        /// set on its nodes go back to their pool with the next batch's callbacks, which run on the
        /// main thread, since this can be called from another one.
        /// </summary>
        public void RemoveRenderObject(RenderObjectData renderObject)
        {
            lock (m_Lock)
            {
                if (!m_RenderObjects.Remove(renderObject, out var entry))
                {
                    return;
                }

                foreach (var key in entry.Instances)
                {
                    var instance = m_Instances[key];
                    instance.RenderObjects.Remove(renderObject);
                    if (entry.IsDisplayed)
                    {
                        instance.Displayed.Remove(renderObject);
                        m_InstancesChanged.Add(key);
                    }
                }

                foreach (var mask in entry.Masks.Values)
                {
                    m_Callbacks.Add(mask.ReleaseMask);
                }

                entry.Masks.Clear();
                m_RenderObjectsDirty.Remove(renderObject);
            }
        }

        /// <summary>
        /// Instances not loaded yet keep the colour for when they are. Every render object holding
        /// an instance gets its masks rebuilt in the next batch, and the callback runs when that
        /// batch's masks are swapped in.
        /// </summary>
        public void SetHighlight(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, Color32 highlight, Action completed)
        {
            lock (m_Lock)
            {
                foreach (var instanceId in instances)
                {
                    var instance = GetOrCreateInstance(new InstanceStateCache.InstanceKey(modelStreamId, instanceId));
                    instance.State.SetHighlight(highlight);
                    m_RenderObjectsDirty.UnionWith(instance.RenderObjects);
                }

                AddCallback(completed);
            }
        }

        /// <summary>
        /// Visibility is stored as a mask value: 255 when shown, 0 when hidden.
        /// </summary>
        public void SetVisibility(ModelStreamId modelStreamId, IEnumerable<InstanceId> instances, bool visibility, Action completed)
        {
            lock (m_Lock)
            {
                foreach (var instanceId in instances)
                {
                    var instance = GetOrCreateInstance(new InstanceStateCache.InstanceKey(modelStreamId, instanceId));
                    instance.State.SetVisibility(visibility ? byte.MaxValue : (byte)0);
                    m_RenderObjectsDirty.UnionWith(instance.RenderObjects);
                }

                AddCallback(completed);
            }
        }

        /// <summary>
        /// Applies the render objects' display changes and returns how their instances changed:
        /// Added when an instance gets its first displayed holder, Removed when it loses its last,
        /// Changed when it stays displayed at another geometric error. An instance that moves from
        /// a parent to its children in one batch is therefore changed, not removed and added.
        /// Shown render objects get their masks rebuilt in the next batch. Transitions for
        /// unregistered render objects are ignored.
        /// </summary>
        public IEnumerable<InstanceTransition> UpdateInstanceState(List<RenderObjectTransition> transitions)
        {
            lock (m_Lock)
            {
                foreach (var (renderObject, isActive) in transitions)
                {
                    if (!m_RenderObjects.TryGetValue(renderObject, out var entry) || entry.IsDisplayed == isActive)
                    {
                        continue;
                    }

                    entry.IsDisplayed = isActive;
                    if (isActive)
                    {
                        m_RenderObjectsDirty.Add(renderObject);
                    }

                    foreach (var key in entry.Instances)
                    {
                        var instance = m_Instances[key];
                        if (isActive)
                        {
                            instance.Displayed.Add(renderObject);
                        }
                        else
                        {
                            instance.Displayed.Remove(renderObject);
                        }

                        m_InstancesChanged.Add(key);
                    }
                }

                var result = new List<InstanceTransition>();
                foreach (var key in m_InstancesChanged)
                {
                    var instance = m_Instances[key];
                    var isDisplayed = instance.Displayed.Count > 0;
                    var geometricError = isDisplayed
                        ? instance.Displayed.Min(renderObject => m_RenderObjects[renderObject].GeometricError)
                        : instance.ReportedGeometricError;

                    if (isDisplayed && !instance.IsReported)
                    {
                        result.Add(new InstanceTransition(key, geometricError, InstanceTransitionType.Added));
                    }
                    else if (!isDisplayed && instance.IsReported)
                    {
                        result.Add(new InstanceTransition(key, geometricError, InstanceTransitionType.Removed));
                    }
                    else if (isDisplayed && geometricError != instance.ReportedGeometricError)
                    {
                        result.Add(new InstanceTransition(key, geometricError, InstanceTransitionType.Changed));
                    }

                    instance.IsReported = isDisplayed;
                    instance.ReportedGeometricError = geometricError;
                }

                m_InstancesChanged.Clear();
                return result;
            }
        }

        /// <summary>
        /// Takes the displayed render objects whose masks must be rebuilt and the callbacks waiting
        /// for them. Hidden ones are dropped: they are rebuilt anyway when shown again.
        /// </summary>
        public (List<RenderObjectData>, List<Action>) GetBatchAndReset()
        {
            lock (m_Lock)
            {
                var renderObjects = m_RenderObjectsDirty
                    .Where(renderObject => m_RenderObjects[renderObject].IsDisplayed)
                    .ToList();
                var callbacks = m_Callbacks;

                m_RenderObjectsDirty.Clear();
                m_Callbacks = new List<Action>();
                return (renderObjects, callbacks);
            }
        }

        /// <summary>
        /// Null when nothing was ever set for the instance, which the mask generator reads as the
        /// default state.
        /// </summary>
        public IMaskState GetMaskState((ModelStreamId, InstanceId) instance)
        {
            lock (m_Lock)
            {
                var (modelStreamId, instanceId) = instance;
                return m_Instances.TryGetValue(new InstanceStateCache.InstanceKey(modelStreamId, instanceId), out var entry)
                    ? entry.State
                    : null;
            }
        }

        /// <summary>
        /// Records <paramref name="next"/> as the mask of <paramref name="node"/> under
        /// <paramref name="root"/> and returns the one it replaces, which the caller releases once
        /// the new one is on the materials. Either can be null for "no mask". A root removed in the
        /// meantime keeps nothing and returns null.
        /// </summary>
        public IndexMask GetPrevSetNextMask(RenderObjectData root, RenderObjectData node, IndexMask next)
        {
            lock (m_Lock)
            {
                if (!m_RenderObjects.TryGetValue(root, out var entry))
                {
                    return null;
                }

                entry.Masks.TryGetValue(node, out var previous);
                if (next != null)
                {
                    next.Hold();
                    entry.Masks[node] = next;
                }
                else
                {
                    entry.Masks.Remove(node);
                }

                return previous;
            }
        }

        InstanceEntry GetOrCreateInstance(InstanceStateCache.InstanceKey key)
        {
            if (!m_Instances.TryGetValue(key, out var instance))
            {
                instance = new InstanceEntry();
                m_Instances.Add(key, instance);
            }

            return instance;
        }

        void AddCallback(Action completed)
        {
            if (completed != null)
            {
                m_Callbacks.Add(completed);
            }
        }

        static IEnumerable<InstanceId> GetInstances(RenderObjectData data)
        {
            var queue = new Queue<RenderObjectData>();
            queue.Enqueue(data);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                foreach (var instanceId in node.UnityIdData?.InstanceIds ?? Array.Empty<InstanceId>())
                {
                    yield return instanceId;
                }

                node.Children?.ForEach(queue.Enqueue);
            }
        }
    }
}
