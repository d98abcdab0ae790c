/*
 * Maps streamed model roots and their render object hierarchies onto objects built through an
 * IPresenter. Adding a source to the applicable data source collection creates a presenter model
 * keyed by its stream id, and removing the source destroys that model; every other lookup finds
 * models by id and throws if one is missing. Hierarchies are built breadth-first under a model
 * along two paths. The id-keyed command path (CmdAllocate, CmdDispose, CmdUpdateVisibility) raises
 * events, while the data-keyed direct path (CreatePresenterObject, DestroyPresenterObject,
 * ChangeVisibility) raises none. Each path keeps its own table.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Presentation
{
    /// <summary>
    /// Default implementation for a presenter node.
    /// </summary>
    internal class DefaultPresenterNode : PresenterNode
    {
        /// <summary>
        /// Holds one model per stream id; CreateRoot uses Add, so a source id that arrives twice
        /// throws ArgumentException.
        /// </summary>
        private readonly Dictionary<ModelStreamId, IPresenterModel>
            m_Models = new Dictionary<ModelStreamId, IPresenterModel>();
        /// <summary>
        /// Command-path entries keyed by render object id; the model is kept for destruction and
        /// the data is kept for the disposed and visibility events.
        /// </summary>
        private readonly Dictionary<RenderObjectId, (PresenterObject presenter, RenderObjectData render)>
            m_RenderObjects = new Dictionary<RenderObjectId, (PresenterObject, RenderObjectData)>();
        /// <summary>
        /// CmdAllocate only builds render objects whose model id is in this collection; its add and
        /// remove events drive CreateRoot and DestroyRoot.
        /// </summary>
        private readonly DataSourceCollection m_ApplicableDataSources;

        private readonly IPresenter m_Presenter;
        /// <summary>
        /// Direct-path table keyed by the RenderObjectData itself, so that type's equality decides
        /// lookups and duplicates.
        /// </summary>
        private readonly Dictionary<RenderObjectData, PresenterObject>
            m_PresenterObjects = new Dictionary<RenderObjectData, PresenterObject>();

        /// <summary>
        /// Pairs the node to create under with the data to create, for the traversal in
        /// CreateRenderObject.
        /// </summary>
        private readonly struct RenderObjectQueueItem
        {
            public RenderObjectQueueItem(IPresenterNode presenterNode, RenderObjectData renderObjectData)
            {
                PresenterNode = presenterNode;
                RenderObjectData = renderObjectData;
            }

            public IPresenterNode PresenterNode { get; }
            public RenderObjectData RenderObjectData { get; }
        }

        /// <summary>
        /// Layer passed to every model created by CreateRoot.
        /// </summary>
        private readonly int m_UnityLayer;

        private static readonly UCLogger k_Logger = LoggerProvider.GetLogger<DefaultPresenterNode>();

        public DefaultPresenterNode(IPresenter presenter, int unityLayer, DataSourceCollection dataSources)
        {
            m_Presenter = presenter;
            m_ApplicableDataSources = dataSources;
            m_UnityLayer = unityLayer;

            // After this point, adding or removing a source in the collection creates or destroys
            // its root model.
            m_ApplicableDataSources.ValueAdded.Subscribe(CreateRoot);
            m_ApplicableDataSources.ValueRemoved.Subscribe(DestroyRoot);
        }

        public override event Action<IPresenterModel, RenderObjectData> InstanceAllocated;
        public override event Action<RenderObjectData> InstanceDisposed;
        public override event Action<RenderObjectData, bool> VisibilityUpdated;

        /// <summary>
        /// The model is named with the string form of the source's stream id.
        /// </summary>
        public override void CreateRoot(ModelSource source)
        {
            var presenterModel = m_Presenter.CreateModel(m_UnityLayer);
            presenterModel.Name = source.Id.ToString();
            m_Models.Add(source.Id, presenterModel);
        }

        public override void DestroyRoot(ModelSource source)
        {
            m_Models.Remove(source.Id, out var model);
            m_Presenter.DestroyModel(model);
        }

        /// <summary>
        /// When dispose is false nothing is released.
        /// </summary>
        protected override void Dispose(bool dispose)
        {
            if (!dispose)
            {
                return;
            }

            m_Models.Clear();
            m_Presenter.Dispose();
        }

        /// <summary>
        /// Shared lookup for the accessors and both allocation paths; it throws instead of
        /// returning null, so a missing root fails at the caller.
        /// </summary>
        private IPresenterModel GetModel(ModelStreamId modelId)
        {
            if (!m_Models.TryGetValue(modelId, out var presenterModel))
            {
                throw new InvalidOperationException($"No model found for {modelId}");
            }

            return presenterModel;
        }

        public override ITransformValuesAccessor GetTransformAccessor(ModelStreamId id)
        {
            var model = GetModel(id);
            return model.Transform;
        }

        public override IModelVisibilityAccessor GetVisibilityAccessor(ModelStreamId id)
        {
            var model = GetModel(id);
            return model.Visibility;
        }

        /// <summary>
        /// Render objects from sources outside the collection are ignored silently. Add throws on a
        /// repeated id, and InstanceAllocated fires only after the whole hierarchy is built and
        /// stored.
        /// </summary>
        protected override void CmdAllocate(RenderObjectId id, RenderObjectData data)
        {
            if (!m_ApplicableDataSources.ContainsKey(data.ModelId))
            {
                return;
            }

            var presenterModel = GetModel(data.ModelId);
            IPresenterObject renderObject = CreateRenderObject(presenterModel, data);
            m_RenderObjects.Add(id, (new PresenterObject(presenterModel, renderObject), data));
            InstanceAllocated?.Invoke(presenterModel, data);
        }

        /// <summary>
        /// Builds breadth-first and returns the first object created. Example: root A has children
        /// B and C, and B has child D. The creation order is A, B, C, D. A is created on the model,
        /// B and C on A's instance, and D on B's instance, and A is returned.
        /// </summary>
        private static IPresenterObject CreateRenderObject(IPresenterModel model, RenderObjectData data)
        {
            // Queue-based traversal in order to instantiate RenderInstances
            var queue = new Queue<RenderObjectQueueItem>();
            queue.Enqueue(new RenderObjectQueueItem(model, data));
            IPresenterObject presenterObject = null;

            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                var presenterNode = item.PresenterNode;
                var renderObjectData = item.RenderObjectData;
                // Rebinds the parameter so the property copies below read the item being
                // processed, not the root.
                data = renderObjectData;

                // A renderable item becomes a Mesh even if it also has light data; an item with
                // neither becomes Empty.
                var type = PresenterObjectType.Empty;
                if (renderObjectData.IsRenderable)
                {
                    type = PresenterObjectType.Mesh;
                }
                else if (renderObjectData.Metadata.TryGetPunctualLightData(out _))
                {
                    type = PresenterObjectType.Light;
                }

                // The root item is created on the model; every other item is created on its
                // parent's instance.
                var instance = presenterNode.CreateObject(type);

                // All objects are set as inactive until all descendants have been fully initialized
                if (presenterObject != null)
                {
                    instance.SetActive(true);
                }

                // The first dequeued item is the root, and it is the object returned.
                if (presenterObject == null)
                {
                    presenterObject = instance;
                }

                instance.Name = data.Name;
                instance.Metadata = data.Metadata;
                instance.UnityIdData = data.UnityIdData;
                instance.SetTransform(data.Transform);
                // Only renderable items get a mesh and materials, and those are exactly the items
                // given the Mesh type, so light and empty renderers never receive them.
                if (data.IsRenderable)
                {
                    instance.Mesh = data.Mesh;
                    AssignMaterials(instance, data.Materials);
                }

                // A null Children list marks a leaf; each child is queued with this instance as
                // its parent.
                if (renderObjectData.Children != null)
                {
                    foreach (var child in renderObjectData.Children)
                    {
                        queue.Enqueue(new RenderObjectQueueItem(instance, child));
                    }
                }
            }

            return presenterObject;
        }

        /// <summary>
        /// Builds the array once. When a wrapper later reports a new material, its listener writes
        /// that material into the matching slot of this same array.
        /// </summary>
        private static void AssignMaterials(
            IPresenterObject presenterObject, StreamingMaterialWrapper[] materials)
        {
            var streamingMaterials = new IStreamingMaterial[materials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                var materialWrapper = materials[i];
                streamingMaterials[i] = materialWrapper.Material;
                // The copy is needed because a C# for loop shares one variable across iterations;
                // without it, every listener would write to index materials.Length.
                var index = i;
                materialWrapper.AddListener((material) =>
                {
                    streamingMaterials[index] = material;
                });
            }

            presenterObject.Materials = streamingMaterials;
        }

        /// <summary>
        /// An unknown id is a no-op. A still-active object is logged but destroyed anyway, and the
        /// event carries the stored data after the entry is removed.
        /// </summary>
        protected override void CmdDispose(RenderObjectId id)
        {
            if (m_RenderObjects.TryGetValue(id, out var entry))
            {
                if (entry.presenter.Object.IsActive)
                {
                    k_Logger.LogWarning("Presenter is disposing of visible render instance, this should be avoided");
                }

                entry.presenter.Model.DestroyObject(entry.presenter.Object);
                m_RenderObjects.Remove(id);

                InstanceDisposed?.Invoke(entry.render);
            }
        }

        /// <summary>
        /// The event fires only when the state actually changes, so repeating the current
        /// visibility does nothing.
        /// </summary>
        protected override void CmdUpdateVisibility(RenderObjectId id, bool visibility)
        {
            if (!m_RenderObjects.TryGetValue(id, out var entry))
            {
                return;
            }

            if (entry.presenter.Object.IsActive != visibility)
            {
                entry.presenter.Object.SetActive(visibility);
                VisibilityUpdated?.Invoke(entry.render, visibility);
            }
        }

        /// <summary>
        /// Forwards per-frame upkeep to the presenter.
        /// </summary>
        public override void MainThreadUpKeep()
        {
            m_Presenter.Update();
        }

        /// <summary>
        /// Returns the model, not the created object. Passing the same data twice throws from Add,
        /// and no allocation event is raised.
        /// </summary>
        public override IPresenterModel CreatePresenterObject(RenderObjectData renderObject)
        {
            var presenterModel = GetModel(renderObject.ModelId);
            var presenterObject = CreateRenderObject(presenterModel, renderObject);
            m_PresenterObjects.Add(renderObject, new PresenterObject(presenterModel, presenterObject));
            return presenterModel;
        }

        /// <summary>
        /// Mirrors CmdDispose for the direct path, but raises no event.
        /// </summary>
        public override void DestroyPresenterObject(RenderObjectData renderObject)
        {
            if (m_PresenterObjects.TryGetValue(renderObject, out var presenterObject))
            {
                if (presenterObject.Object.IsActive)
                {
                    k_Logger.LogWarning("Presenter is disposing of visible render instance, this should be avoided");
                }

                presenterObject.Model.DestroyObject(presenterObject.Object);
                m_PresenterObjects.Remove(renderObject);
            }
        }

        /// <summary>
        /// Unknown entries and unchanged states are skipped, and unlike CmdUpdateVisibility this
        /// raises no VisibilityUpdated.
        /// </summary>
        public override void ChangeVisibility(List<RenderObjectTransition> renderObjects)
        {
            foreach (var (renderObjectData, active) in renderObjects)
            {
                if (m_PresenterObjects.TryGetValue(renderObjectData, out var presenterObject) && presenterObject.Object.IsActive != active)
                {
                    presenterObject.Object.SetActive(active);
                }
            }
        }

        /// <summary>
        /// The model is stored with the object because destruction goes through the model that
        /// created it.
        /// </summary>
        private struct PresenterObject
        {
            public IPresenterModel Model;
            public IPresenterObject Object;

            public PresenterObject(IPresenterModel model, IPresenterObject obj)
            {
                Model = model;
                Object = obj;
            }
        }
    }
}
