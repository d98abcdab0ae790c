/*
 * Links an open streamer's stage to its models, its streaming system and its picker. The
 * constructor subscribes to the model collection's added and removed events, which keep a map from
 * model id to transform accessor. It also subscribes to the system's begin and end of processing,
 * which become streaming state events. Every raycast overload ends in the picker with a
 * double-precision ray. The world bounds queries ask for the bounds of the models in the map, then
 * place and merge them in Union. Destroy undoes the subscriptions made in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming
{
    /// <summary>
    /// The stage of an open streamer: its transform, observers, models and instance modifiers; raycasts go to the
    /// picker, and world bounds are the union of the models' bounds.
    /// </summary>
    internal sealed class Stage : IStage
    {
        readonly ObservableEvent<StreamingState> m_StreamingStateChanged = new(false);
        readonly StageObserverCollection m_Observers;
        readonly IPicker m_Picker;
        readonly IStreamingSystem m_System;
        readonly IStageManager m_StageManager;
        readonly IExpansionProvider m_ExpansionProvider;
        /// <summary>
        /// Holds only the models currently in the collection: OnModelAdded fills it and
        /// OnModelRemoved empties it. Its keys choose which models the bounds queries ask about.
        /// </summary>
        readonly Dictionary<ModelStreamId, ITransformValuesAccessor> m_ModelTransforms = new();

        public Stage(ITransformValuesAccessor transform, StageObserverCollection observers, IModelCollection models,
            IInstanceModifierCollection instanceModifiers, IPicker picker, IStreamingSystem system,
            IStageManager stageManager, IExpansionProvider expansionProvider)
        {
            Transform = transform;
            m_Observers = observers;
            Models = models;
            InstanceModifiers = instanceModifiers;
            m_Picker = picker;
            m_System = system;
            m_StageManager = stageManager;
            m_ExpansionProvider = expansionProvider;

            // Each subscription here is matched by an unsubscribe in Destroy; if one is left out,
            // the stage goes on reacting after it is destroyed.
            Models.ModelAdded.Subscribe(OnModelAdded);
            Models.ModelRemoved.Subscribe(OnModelRemoved);
            m_System.OnBeginProcessing += OnBeginProcessing;
            m_System.OnEndProcessing += OnEndProcessing;
        }

        public IObservableEvent<StreamingState> StreamingStateChanged => m_StreamingStateChanged;

        public ITransformValuesAccessor Transform { get; }

        public IStageObserverCollection Observers => m_Observers;

        public IModelCollection Models { get; }

        public IInstanceModifierCollection InstanceModifiers { get; }

        public Task<RaycastResult> RaycastAsync(Ray ray, float maxDistance) => RaycastAsync(ray, maxDistance, RaycastOptions.None);

        /// <summary>
        /// Widens the float origin and direction of a Unity ray to doubles, so all four overloads
        /// reach the picker the same way.
        /// </summary>
        public Task<RaycastResult> RaycastAsync(Ray ray, float maxDistance, RaycastOptions options) =>
            RaycastAsync(new DoubleRay(ray.origin.ToDouble3(), ray.direction.ToDouble3()), maxDistance, options);

        public Task<RaycastResult> RaycastAsync(DoubleRay ray, float maxDistance) => RaycastAsync(ray, maxDistance, RaycastOptions.None);

        public Task<RaycastResult> RaycastAsync(DoubleRay ray, float maxDistance, RaycastOptions options) => m_Picker.RaycastAsync(ray, maxDistance, options);

        /// <summary>
        /// Completes once the models are initialized and a processing run ends with nothing left to do.
        /// </summary>
        public Task WaitUntilLoadedAsync() => m_System.WaitIdleStateAsync(CancellationToken.None);

        /// <summary>
        /// Copies the keys into a new list before the await, so models added or removed while the
        /// query runs do not change the list it was given.
        /// </summary>
        public async Task<DoubleBounds> GetWorldBoundsAsync() => Union(await m_StageManager.GetWorldBoundsAsync(m_ModelTransforms.Keys.ToList()));

        public DoubleBounds GetWorldBounds() => Union(m_ExpansionProvider.GetWorldBounds(m_ModelTransforms.Keys.ToList()));

        /// <summary>
        /// Stops following the system and the models.
        /// </summary>
        public void Destroy()
        {
            m_System.OnBeginProcessing -= OnBeginProcessing;
            m_System.OnEndProcessing -= OnEndProcessing;
            Models.ModelAdded.Unsubscribe(OnModelAdded);
            Models.ModelRemoved.Unsubscribe(OnModelRemoved);
            m_Observers.Clear();
            m_ModelTransforms.Clear();
        }

        /// <summary>
        /// Each model's bounds are placed in the world by its transform and the stage's, as its nodes are for the
        /// observers; models removed meanwhile are left out.
        /// </summary>
        DoubleBounds Union(List<ModelBounds> bounds)
        {
            // Builds the stage matrix the same way TargetStateController does, so the bounds match
            // where the observers see the nodes. With no models left, the result is
            // DoubleBounds.Empty.
            var stageMatrix = TargetStateController.ToMatrix(Transform.Get());
            return bounds.Where(x => m_ModelTransforms.ContainsKey(x.Id)).Aggregate(DoubleBounds.Empty, (total, each) => DoubleBounds.Union(total,
                DoubleBounds.Transform3x4(each.Bounds, math.mul(stageMatrix, TargetStateController.ToMatrix(m_ModelTransforms[each.Id].Get())))));
        }

        /// <summary>
        /// Dictionary.Add throws if a model with the same id is added twice.
        /// </summary>
        void OnModelAdded(IModelStream model) => m_ModelTransforms.Add(model.Id, model.Transform);

        void OnModelRemoved(IModelStream model) => m_ModelTransforms.Remove(model.Id);

        /// <summary>
        /// The state is true from the start of a processing run until OnEndProcessing sends false.
        /// </summary>
        void OnBeginProcessing() => m_StreamingStateChanged.Invoke(new StreamingState(true));

        void OnEndProcessing() => m_StreamingStateChanged.Invoke(new StreamingState(false));
    }
}
