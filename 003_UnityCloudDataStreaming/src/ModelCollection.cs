/*
 * Registers streamable models with the streaming runtime. Add builds a ModelSource with fixed
 * lighting and texture settings from a configured model, adds it to the stream collection and
 * tracks its transform. Removal happens in two phases. ModelRemoving is tied to the source leaving
 * the dictionary, while ModelRemoved is delayed until the data source collection reports removal
 * of an entry with the stream's id. m_RemovingStreams holds streams between those two points.
 */
using System;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Provider;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Shading;
using Unity.Cloud.DataStreaming.Utilities;
using UnityEngine;

namespace Unity.Cloud.DataStreaming
{
    class ModelCollection : IModelCollection
    {
        /// <summary>
        /// Adapts the model to IResourceProvider by passing both request overloads through
        /// unchanged, so the model itself serves every resource fetch.
        /// </summary>
        class ResourceProvider : IResourceProvider
        {
            readonly IStreamableModel m_Model;
            
            public ResourceProvider(IStreamableModel model)
            {
                m_Model = model;
            }
            
            public System.Threading.Tasks.Task<IResourceResponse> Request(
                System.Uri uri,
                System.Threading.CancellationToken cancellationToken)
            {
                return m_Model.Request(uri, cancellationToken);
            }

            public System.Threading.Tasks.Task<IResourceResponse> Request(
                System.Uri uri,
                ResourceRequestOptions options,
                System.Threading.CancellationToken cancellationToken)
            {
                return m_Model.Request(uri, options, cancellationToken);
            }
        }
        
        readonly IModelStreamCollection m_ModelStreams;
        readonly ModelTransformCollection m_ModelTransforms;
        /// <summary>
        /// Created without replay, so a late subscriber to ModelRemoved is not handed an earlier
        /// removal.
        /// </summary>
        readonly ObservableEvent<IModelStream> m_DelayedRemoveEvent = new(false);
        readonly ObservableDictionary<IModelStream, ModelSource> m_ModelSources = new();
        readonly List<IModelStream> m_RemovingStreams = new();
        
        public ModelCollection(IModelStreamCollection modelStreams, ModelTransformCollection modelTransforms, DataSourceCollection dataSources)
        {
            m_ModelStreams = modelStreams;
            m_ModelTransforms = modelTransforms;
            ModelRemoved = m_DelayedRemoveEvent;
            // Only the first pending stream with a matching id is announced and dropped, and an id
            // with no pending stream is ignored; the break after RemoveAt keeps the indexing
            // valid.
            dataSources.EntryRemoved.Subscribe((id, _) =>
            {
                for (var i = 0; i < m_RemovingStreams.Count; ++i)
                {
                    if (m_RemovingStreams[i].Id != id)
                        continue;
                    
                    m_DelayedRemoveEvent.Invoke(m_RemovingStreams[i]);
                    m_RemovingStreams.RemoveAt(i);
                    
                    break;
                }
            });
        }

        public IObservableEvent<IModelStream> ModelAdded => m_ModelSources.KeyAdded;

        public IObservableEvent<IModelStream> ModelRemoving => m_ModelSources.KeyRemoved;

        public IObservableEvent<IModelStream> ModelRemoved { get; }

        public IModelStream Add(Action<ModelConfigurator> configure)
        {
            var configuration = new ModelConfigurator();
            configure(configuration);

            var model = configuration.StreamableModel;
            
            // Every model gets the same default lighting and texture settings: no mipmaps,
            // bilinear filtering, anisotropic level 1.
            var modelSource = new ModelSource(
                model.Id,
                model.GetRootUriAsync, 
                new ResourceProvider(model),
                LightingType.Default,
                new StreamingTextureSettings(
                    useMipMaps: false,
                    filterMode: FilterMode.Bilinear,
                    anisotropicLevel: 1),
                1.0f);

            var stream = m_ModelStreams.Add(modelSource);
                
            m_ModelSources.Add(stream, modelSource);
            // Transforms are keyed by the stream's id, the same id the removal handler matches
            // against data source entries.
            m_ModelTransforms.Add(stream.Id, stream.Transform);
            
            return stream;
        }
        
        public void Remove(IModelStream model)
        {
            // Queued first, so the stream is already pending when the data source collection
            // reports its removal; the cast below requires the argument to be a ModelStream.
            m_RemovingStreams.Add(model);
            m_ModelSources.Remove(model);
            m_ModelStreams.Remove((ModelStream)model);
        }
    }
}
