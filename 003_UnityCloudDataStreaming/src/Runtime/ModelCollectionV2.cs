/*
 * Keeps the models streamed in a stage. Each configured streamable model becomes a model source, a
 * presenter root, a transform entry and a stage-manager stream. Added models are stored in an
 * observable dictionary whose key-added and key-removed events are exposed as ModelAdded and
 * ModelRemoved. Removal runs in the background; a list of streams under removal stops the same
 * stream from being removed twice at once, and errors are logged rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Presentation;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Runtime
{
    class ModelCollectionV2 : IModelCollection
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger<ModelCollectionV2>();

        readonly IStageManager m_StageManager;
        readonly PresenterNode m_Presenter;
        readonly ModelTransformCollection m_ModelTransforms;
        readonly ObservableEvent<ModelStream> m_RemovingEvent = new (false);
        /// <summary>
        /// Maps each ModelStream handed out to its source; membership here decides whether Remove
        /// does anything.
        /// </summary>
        readonly ObservableDictionary<ModelStream, ModelSource> m_ModelSources = new();
        /// <summary>
        /// Streams with a removal under way; an entry lasts from Remove until its background task
        /// ends.
        /// </summary>
        readonly List<ModelStream> m_RemovingStreams = new();
        
        public IObservableEvent<IModelStream> ModelAdded => m_ModelSources.KeyAdded;

        public IObservableEvent<IModelStream> ModelRemoved => m_ModelSources.KeyRemoved;

        public IObservableEvent<IModelStream> ModelRemoving => m_RemovingEvent;

        public ModelCollectionV2(IStageManager stageManager, PresenterNode presenter, ModelTransformCollection modelTransforms)
        {
            m_StageManager = stageManager;
            m_Presenter = presenter;
            m_ModelTransforms = modelTransforms;
        }

        public IModelStream Add(Action<ModelConfigurator> configure)
        {
            var configurator = new ModelConfigurator();
            configure.Invoke(configurator);
            var streamableModel = configurator.StreamableModel;
            // Only the configured streamable model feeds into the source; lighting, texture
            // settings and the last argument are fixed here.
            var modelSource = new ModelSource(streamableModel.Id, streamableModel.GetRootUriAsync,
                    new ResourceProvider(streamableModel), LightingType.Default,
                    new StreamingTextureSettings(false, FilterMode.Bilinear, 1), 1);
            // The root is created before the transform and visibility accessors are read for the
            // same id.
            m_Presenter.CreateRoot(modelSource);
            var transform = m_Presenter.GetTransformAccessor(modelSource.Id);
            var visibility = m_Presenter.GetVisibilityAccessor(modelSource.Id);
            
            m_ModelTransforms.Add(modelSource.Id, transform);
            // The instantiation task is discarded, so Add returns before the stage manager has
            // finished instantiating the stream, and a failure of that task is not observed here.
            var _ = m_StageManager.InstantiateStreamAsync(modelSource);
            var modelStream = new ModelStream(modelSource.Id, modelSource, transform, visibility);
            // Adding to the dictionary raises ModelAdded with the new stream.
            m_ModelSources.Add(modelStream, modelSource);
            return modelStream;
        }

        public void Remove(IModelStream model)
        {
            async Task RemoveAsync(ModelStream stream)
            {
                try
                {
                    // The transform entry goes first, before the await, so it is dropped even when
                    // destroying the stream fails.
                    m_ModelTransforms.Remove(stream.Id);
                    await m_StageManager.DestroyStreamAsync(stream);
                    m_Presenter.DestroyRoot(stream.Source);
                    // Removing from the dictionary raises ModelRemoved, and only after the stream
                    // and its root are destroyed.
                    m_ModelSources.Remove(stream);
                }
                catch (Exception e)
                {
                    k_Logger.LogError(e);
                }
                finally
                {
                    // Taken off once the removal ends, so a failed removal can be tried again.
                    m_RemovingStreams.Remove(stream);
                }
            }

            // The cast throws InvalidCastException for any IModelStream that is not a ModelStream;
            // an unknown stream, or one already being removed, makes the call return quietly.
            var modelStream = (ModelStream) model;
            if (m_RemovingStreams.Contains(modelStream) || !m_ModelSources.ContainsKey(modelStream))
            {
                return;
            }

            // Marked before RemoveAsync starts, so a second Remove while the destroy is awaited
            // returns early; the task itself is not awaited.
            m_RemovingStreams.Add(modelStream);
            _ = RemoveAsync(modelStream);
        }

        /// <summary>
        /// Adapter that passes each resource request, with or without options, to the streamable
        /// model unchanged.
        /// </summary>
        class ResourceProvider : IResourceProvider
        {
            readonly IStreamableModel m_Model;

            public ResourceProvider(IStreamableModel model)
            {
                m_Model = model;
            }

            public Task<IResourceResponse> Request(Uri uri, CancellationToken cancellationToken)
            {
                return m_Model.Request(uri, cancellationToken);
            }

            public Task<IResourceResponse> Request(Uri uri, ResourceRequestOptions options, CancellationToken cancellationToken)
            {
                return m_Model.Request(uri, options, cancellationToken);
            }
        }
    }
}
