/*
 * Owns the lifecycle of one streaming session. Open registers the streamer, creates the default
 * presenter and a hidden application loop, builds the system and stage, and publishes the stage.
 * Close undoes this. Open throws if the streamer is already open. The finalizer disposes
 * components and logs an error if the streamer was left open.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming
{
    internal partial class DataStreamer : IDataStreamer
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<DataStreamer>();

        DataStreamerSettings m_Settings;

        IStreamingSystem m_System;

        bool m_IsOpen;

        Stage m_Stage;
        IPresenter m_Presenter;
        PresenterNode m_PresenterNode;
        DataSourceDecoder m_Decoder;
        DefaultApplicationLoop m_ApplicationLoop;
        /// <summary>
        /// Kept for the streamer's lifetime, so subscriptions to StageCreated and StageDestroyed
        /// remain across Open/Close cycles.
        /// </summary>
        readonly StageEvents m_StageEvents = new();
        /// <summary>
        /// Disposed and cleared in ShutdownInternalSystem after the loop has stopped ticking the
        /// system.
        /// </summary>
        readonly List<IDisposable> m_Disposables = new();

        ~DataStreamer()
        {
            Destroy();
        }

        public bool UseAsyncWorkflow { private get; set; }

        /// <summary>
        /// Acts only while still open: it disposes the decoder, presenter node and presenter and
        /// releases the registry entry, but leaves the system and the application loop untouched.
        /// </summary>
        internal void Destroy()
        {
            if (m_IsOpen)
            {
                m_Decoder?.Dispose();
                m_PresenterNode?.Dispose();
                m_Presenter?.Dispose();

                StreamerRegistry.ReleaseStreamer(this);
                k_Logger.LogError("DataStreamer was not closed properly. Make sure there is a matching Close call for all Open call.");
            }
        }

        public IObservableEvent<IStage> StageCreated => m_StageEvents.StageCreated;
        public IObservableEvent StageDestroyed => m_StageEvents.StageDestroyed;

        public IStage Open(DataStreamerSettings settings)
        {
            Validate.IsNotNull(settings, nameof(settings));
            ValidateStateIsOpen(m_IsOpen);

            m_Settings = settings;

            StreamerRegistry.AddStreamer(this);

            m_Presenter = PresentationFactory.CreateDefaultPresenter();
            m_ApplicationLoop = new DefaultApplicationLoop();

            InitializeSystem();

            m_StageEvents.SetActiveStage(m_Stage);

            return m_Stage;
        }

        public void Close()
        {
            // Calling Close when not open does nothing.
            if (!m_IsOpen)
                return;

            StreamerRegistry.ReleaseStreamer(this);

            ShutdownInternalSystem();

            m_Stage.Destroy();
            m_Settings = null;
            m_Stage = null;
            m_StageEvents.SetActiveStage(null);
        }

        void ShutdownInternalSystem()
        {
            // Unsubscribing first stops ProcessFrame from running again before the system and its
            // parts are disposed below.
            m_ApplicationLoop.Unsubscribe(m_System.ProcessFrame);
            m_ApplicationLoop.Dispose();

            foreach (var disposable in m_Disposables)
                disposable.Dispose();
            m_Disposables.Clear();

            m_System.Dispose();
            m_Decoder?.Dispose();
            m_PresenterNode.Dispose();
            m_Presenter.Dispose();

            m_IsOpen = false;
        }

        static void ValidateStateIsOpen(bool isOpen)
        {
            if (isOpen)
                ThrowHelper.ThrowInvalidOperationException("Open cannot be called when the streamer is already open.");
        }
    }
}
