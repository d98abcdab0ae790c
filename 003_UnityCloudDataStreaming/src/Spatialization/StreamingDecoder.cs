/*
 * Streams models into the scene from data sources. A source added to the collection starts a
 * ModelLoader that inserts the model's top node into the tree shared through the expansion
 * provider. When the load finishes, its stream id and top node are recorded in two inverse maps.
 * Each upkeep recomputes target states from the observers, updates the Processing/Idle state and
 * restarts the expansion scheduler. Each MainThreadProcess call then does one unit of work,
 * preferring the command buffer, then the content manager, then the scheduler. Hierarchy, node
 * states and node data come from one ExpansionProvider and are shared by every component built
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Memory;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Utilities;
using Unity.Cloud.HighPrecision.Runtime;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Spatialization
{
    class StreamingDecoder : DataSourceDecoder
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<StreamingDecoder>();

        /// <summary>
        /// Guards m_ModelTopNodes and m_TopNodeModels, which the load continuation adds to and the
        /// removal handler removes from.
        /// </summary>
        readonly object m_Lock = new object();
        readonly DataSourceCollection m_DataSources;
        /// <summary>
        /// m_ModelTopNodes and m_TopNodeModels are inverses. The scheduler is given m_TopNodeModels
        /// itself, so entries added after construction are visible to it.
        /// </summary>
        readonly Dictionary<ModelStreamId, NodeId> m_ModelTopNodes = new();
        readonly Dictionary<NodeId, ModelStreamId> m_TopNodeModels = new();
        readonly IReadOnlyCollection<IStageObserver> m_Observers;
        readonly StreamingCommandBufferProcessor m_CommandBufferProcessor;
        readonly NodeContentManager m_ContentManager;
        readonly ExpansionScheduler m_ExpansionScheduler;
        readonly ExpansionProvider m_ExpansionProvider;
        readonly StreamingMaterialFactory m_MaterialFactory;
        /// <summary>
        /// One load task per stream id, written before the load is awaited. UpdateState stays
        /// Processing while any entry is incomplete, and GetBoundsAsync waits on them.
        /// </summary>
        Dictionary<ModelStreamId, Task> m_LoadTasks = new();
        
        /// <summary>
        /// True while the command buffer has commands left, the content manager is processing or
        /// the scheduler is processing.
        /// </summary>
        public override bool ScheduleMainThread => !m_CommandBufferProcessor.IsComplete() || m_ContentManager.GetState() == NodeContentManager.State.Processing || m_ExpansionScheduler.GetState() == ExpansionScheduler.State.Processing;
        public override bool IsProcessing => m_Processing;
        
        bool m_Processing;
        /// <summary>
        /// Set by a quiet evaluation. Idle is reached only on a later quiet evaluation while it is
        /// still set.
        /// </summary>
        bool m_EvaluatedOnce;
        /// <summary>
        /// Raised by the content manager's WorkQueued event and cleared at the end of every
        /// UpdateState, so it records only work queued since the last evaluation.
        /// </summary>
        bool m_ContentManagerDidSomeWork;
        
        public StreamingDecoder(
            DataSourceCollection dataSources, 
            ModelTransformCollection modelTransforms,
            StreamingMaterialFactory materialFactory, 
            ContentLimiter limiter,
            IReadOnlyCollection<IStageObserver> observers, 
            InstanceModifierCollection instanceModifiers,
            IResourceLimiter resourceLimiter,
            ITransformValuesAccessor stageTransform,
            ITaskManager taskManager,
            ActionRef<RenderObjectCommand> outputAction) : base(1)
        {
            m_DataSources = dataSources;
            m_Observers = observers;
            m_MaterialFactory = materialFactory;
            // Its hierarchy, node states and node data getter are the shared tree that the content
            // manager, state controller, scheduler and loaders all read and edit.
            m_ExpansionProvider = new ExpansionProvider(stageTransform, modelTransforms, observers);

            // Our command buffer allows for multiple threads to submit commands. The main thread is expected to consume
            // them and apply any impact to rendering. This allows us to start threads and process future nodes
            // without the rest of the system being locked waiting on us.
            var uuidGenerator = UUIDGenerator.Instance;
            var commandBuffer = new StreamingCommandBuffer(uuidGenerator);
            m_CommandBufferProcessor = new StreamingCommandBufferProcessor(commandBuffer, instanceModifiers.InstanceUpdater, outputAction);
            
            // ContentManager is responsible for taking the tree structure specified in the content manager and initiating decode and content scheduling as necessary.
            // It supports scheduling on multiple threads and emits commands to the command buffer.
            m_ContentManager = new NodeContentManager(m_ExpansionProvider.EditHierarchyNodes, m_ExpansionProvider.NodeDataGetter, commandBuffer, taskManager, instanceModifiers, limiter, m_DataSources);

            var stateController = new CurrentStateController(m_ExpansionProvider.EditNodeStates, m_ExpansionProvider.NodeDataGetter, m_ExpansionProvider.EditHierarchyNodes, m_ContentManager);
            
            // Expansion scheduler is the single threaded component that goes over the tree structure, evaluates targetstates and outputs a modified tree structure and target states.
            m_ExpansionScheduler = new ExpansionScheduler(m_TopNodeModels, m_ExpansionProvider.EditHierarchyNodes, m_ExpansionProvider.NodeDataGetter, m_ExpansionProvider.EditNodeStates, stateController, resourceLimiter);
            m_ContentManager.WorkQueued += () => m_ContentManagerDidSomeWork = true;

            // The load task returned by the handler is not awaited here. The source's map entries
            // appear only when that task completes.
            dataSources.EntryAdded.Subscribe((_, source) => InitializeDataSourceDecoderAsync(source));
            dataSources.EntryRemoved.Subscribe(RemoveDataSourceFromCache);
        }

        public override void AddDataSource(ModelSource source)
        {
            // Loading starts in InitializeDataSourceDecoderAsync, which the constructor attaches
            // to the collection's EntryAdded event.
            m_DataSources.Add(source.Id, source);
        }
        
        public override void MarkModelStreamForRemoval(ModelStream model)
        {
            // The Dictionary indexer throws KeyNotFoundException if the model's top node has not
            // been recorded yet, for example while its load is still running.
            m_ExpansionProvider.MarkNodeForRemoval(m_ModelTopNodes[model.Source.Id]);
        }

        async Task InitializeDataSourceDecoderAsync(ModelSource source)
        {
            var node = await InitializeDecoderAsync(source);
            
            lock (m_Lock)
            {
                // Dictionary.Add throws if this source id or node is already mapped.
                m_ModelTopNodes.Add(source.Id, node);
                m_TopNodeModels.Add(node, source.Id);
            }
        }
        
        async Task<NodeId> InitializeDecoderAsync(ModelSource source)
        {
            var modelLoader = new ModelLoader(source, m_ContentManager, m_ExpansionProvider.NodeDataGetter, m_ExpansionProvider, m_ExpansionProvider.EditNodeStates, m_ExpansionProvider.EditNodeStates, m_MaterialFactory);
            // The top node starts at the identity transform with additive refinement and cannot be
            // cancelled.
            var loadTask = modelLoader.AddTopLevelNode(double4x4.identity, source.DetailMultiplier, source.UriGetter, RefinementMode.Add, CancellationToken.None);
            // Stored before awaiting, so callers can see a load that is still pending.
            m_LoadTasks[source.Id] = loadTask;
            return await loadTask;
        }
        
        void RemoveDataSourceFromCache(ModelStreamId id, ModelSource source)
        {
            // If the id is absent, node is default(NodeId), and that key is what the next line
            // removes. Both maps are updated under the lock, as the load continuation adds to them.
            lock (m_Lock)
            {
                m_ModelTopNodes.Remove(source.Id, out var node);
                m_TopNodeModels.Remove(node);
            }
        }

        protected override void Dispose(bool dispose)
        {
            if (dispose)
                m_ContentManager?.Dispose();
        }

        public override void MainThreadUpKeep()
        {
            UpdateBvh();
        }

        void UpdateState()
        {
            // The state counts as busy when the scheduler is not Done, the content manager is not
            // Idle, work was queued since the last call, or a load is unfinished. Example: busy
            // sets Processing; quiet sets m_EvaluatedOnce; busy again changes nothing because
            // m_Processing is already true; quiet then switches to Idle.
            if (m_ExpansionScheduler.GetState() != ExpansionScheduler.State.Done
                || m_ContentManager.GetState() != NodeContentManager.State.Idle
                || m_ContentManagerDidSomeWork 
                || m_LoadTasks.Values.Any(task => !task.IsCompleted)) {
                if (!m_Processing) {
                    m_Processing = true;
                    m_EvaluatedOnce = false;
                    ChangeState(State.Processing);
                }
            }
            else if (m_EvaluatedOnce) {
                m_Processing = false;
                m_EvaluatedOnce = false;
                ChangeState(State.Idle);
            }
            else {
                m_EvaluatedOnce = true;
            }
            
            m_ContentManagerDidSomeWork = false;
        }
        
        void UpdateBvh()
        {
            try
            {
                // Target states are recomputed on every upkeep before the busy or quiet check.
                ChangeState(State.Evaluating);

                m_ExpansionProvider.UpdateTargetState(m_Observers);
                
                UpdateState();
                
                // Reset scheduler to first node
                m_ExpansionScheduler.Reset();
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so later upkeeps still run. Steps after the
                // failing one, such as the scheduler reset, are skipped for that call.
                k_Logger.LogError(e);
            }
        }
        /// <summary>
        /// Each call does exactly one step so the main thread is released quickly. Draining
        /// commands comes first, so rendering catches up before more decoding or expansion is
        /// scheduled.
        /// </summary>
        public override void MainThreadProcess()
        {
            // Between logical updates, we want to consume commands as quickly as possible to regain our main thread.
            if (!m_CommandBufferProcessor.IsComplete())
            {
                m_CommandBufferProcessor.TryExecuteSingle();
                return;
            }
            
            if (m_ContentManager.GetState() == NodeContentManager.State.Processing)
            {
                m_ContentManager.ProcessNext();
                return;
            }

            // The scheduler is given the game time in seconds as a double.
            m_ExpansionScheduler.ProcessNext(Time.timeAsDouble);
        }

        public override async Task<List<ModelBounds>> GetBoundsAsync(List<ModelStreamId> streamIds)
        {
            // Only requested ids with a recorded load are awaited. Unknown ids are skipped and
            // yield no bounds.
            foreach (var modelStreamId in streamIds)
                if (m_LoadTasks.TryGetValue(modelStreamId, out var loadTask))
                    await loadTask;

            var rootNode = m_ContentManager.GetRootNode();
            var children = new List<NodeId>();
            m_ExpansionProvider.EditHierarchyNodes.GetChildren(rootNode, children);
            // We don't do any form of locking; this is best effort.
            // We're only interested in the root nodes that won't be removed.
            children.RemoveAll((child, hierarchy, listOfStreams) =>
			{
                // Evaluating the target state at double.MaxValue treats a node as removed if it is
                // marked removed at any time. Children of streams that were not requested are also
                // dropped.
                return m_ExpansionProvider.EditNodeStates.GetTargetState(child, double.MaxValue).IsRemoved || !listOfStreams.Contains(hierarchy.GetNodeData(child).ModelStreamId);
            }, m_ExpansionProvider.NodeDataGetter, streamIds);

            // All bounds requests start before any is awaited, so they run concurrently.
            var tasks = new List<(ModelStreamId, Task<DoubleBounds>)>(children.Count);
            foreach (var child in children)
            {
                var nodeData = m_ExpansionProvider.NodeDataGetter.GetNodeData(child);
                tasks.Add((nodeData.ModelStreamId, m_ContentManager.GetBoundsAsync(child)));
            }

            foreach (var (_, task) in tasks)
                await task;

            // Each surviving root child gives one entry, so a stream with several top nodes gives
            // several ModelBounds. Result does not block because every task was already awaited.
            var bounds = new List<ModelBounds>(tasks.Count);
            foreach (var (modelStreamId, task) in tasks)
                bounds.Add(new ModelBounds(modelStreamId, task.Result));

            return bounds;
        }
    }
}
