using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Filtering;
using Unity.Cloud.DataStreaming.Picking;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Processing;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Scheduling;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming
{
    internal partial class DataStreamer
    {
        /// <summary>
        /// Builds the asynchronous streaming pipeline for the current settings and the stage over it, and runs the
        /// system on every frame of the application loop.
        /// </summary>
        void InitializeSystem()
        {
            var materialFactory = m_Settings.MaterialFactory ?? StreamingMaterialFactory.GetCurrentDefaultMaterialFactory();
            var context = new StreamingSynchronizationContext();
            var runner = new TaskRunner(context);

            m_PresenterNode = PresentationFactory.CreateDefaultPresenterNode(m_Presenter, m_Settings.DefaultLayer, new DataSourceCollection());
            var observers = new StageObserverCollection();
            var modelTransforms = new ModelTransformCollection();
            var expansionProvider = SpatializationFactory.CreateExpansionProvider(m_Presenter.Transform, modelTransforms, m_Settings.ResourceLimiter, observers);

            var maskUpdater = new FilteringInterceptor(FilteringFactory.CreateMaskUpdater(materialFactory, runner), expansionProvider);
            var picker = new RenderingPicker(materialFactory);
            var nodeLoader = ProcessingFactory.CreateNodeLoader(maskUpdater, m_PresenterNode, picker, runner);
            var visibilityExecutor = ProcessingFactory.CreateVisibilityExecutor(m_PresenterNode, context, maskUpdater, picker);
            var processor = ProcessingFactory.CreateExpansionProcessor(expansionProvider, nodeLoader, visibilityExecutor);

            var stageManager = new StageManager(materialFactory, nodeLoader, expansionProvider, runner);
            var models = new ModelCollectionV2(stageManager, m_PresenterNode, modelTransforms);
            m_System = new AsyncStreamingSystem(m_PresenterNode, processor, stageManager, context, m_Settings.MainThreadTimeLimit);
            m_ApplicationLoop.Subscribe(m_System.ProcessFrame);

            m_Stage = new Stage(m_Presenter.Transform, observers, models, maskUpdater, picker, m_System, stageManager, expansionProvider);
            m_Disposables.Add(nodeLoader);
            m_Disposables.Add(picker);
            m_Disposables.Add(maskUpdater);
            m_IsOpen = true;
        }
    }
}
