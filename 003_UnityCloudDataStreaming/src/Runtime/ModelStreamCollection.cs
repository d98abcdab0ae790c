/*
 * Tracks the ids of model streams fed to a decoder. Add registers the source with the decoder and
 * wraps the presenter's transform and visibility accessors for its id in a new ModelStream. Remove
 * marks the stream for removal in the decoder and forgets its id.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Presentation;

namespace Unity.Cloud.DataStreaming.Runtime
{
    class ModelStreamCollection : IModelStreamCollection
    {
        readonly PresenterNode m_Presenter;
        readonly DataSourceDecoder m_Decoder;
        /// <summary>
        /// A set, so adding the same id twice keeps one entry, and enumeration order is not
        /// defined.
        /// </summary>
        readonly HashSet<ModelStreamId> m_Streams = new ();
        
        public ModelStreamCollection(PresenterNode presenter, DataSourceDecoder decoder)
        {
            m_Presenter = presenter;
            m_Decoder = decoder;
        }

        public ModelStream Add(ModelSource dataSource)
        {
            m_Decoder.AddDataSource(dataSource);
            var transform = m_Presenter.GetTransformAccessor(dataSource.Id);
            var visibility = m_Presenter.GetVisibilityAccessor(dataSource.Id);
            ModelStream modelStream = new (dataSource.Id, dataSource, transform, visibility);
            m_Streams.Add(modelStream.Id);
            return modelStream;
        }

        public void Remove(ModelStream model)
        {
            // The id is dropped at once even though the decoder only marks the stream, so
            // enumeration no longer lists it right after this call.
            m_Decoder.MarkModelStreamForRemoval(model);
            m_Streams.Remove(model.Id);
        }

        public IEnumerator<ModelStreamId> GetEnumerator() =>  m_Streams.GetEnumerator();
        
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
