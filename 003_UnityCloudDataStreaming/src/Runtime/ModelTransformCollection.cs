using System.Collections.Concurrent;

namespace Unity.Cloud.DataStreaming.Runtime
{
    /// <summary>
    /// The transform of each model on the stage, by model stream id. Models are added and removed on the main thread
    /// while the expansion reads their transforms from the processing thread.
    /// </summary>
    internal sealed class ModelTransformCollection
    {
        readonly ConcurrentDictionary<ModelStreamId, ITransformValuesAccessor> m_Transforms = new ConcurrentDictionary<ModelStreamId, ITransformValuesAccessor>();

        public void Add(ModelStreamId id, ITransformValuesAccessor transform)
        {
            m_Transforms[id] = transform;
        }

        public void Remove(ModelStreamId id)
        {
            m_Transforms.TryRemove(id, out _);
        }

        /// <summary>
        /// Gets the transform of a model; false once the model was removed.
        /// </summary>
        public bool TryGetTransform(ModelStreamId id, out ITransformValuesAccessor transform)
        {
            return m_Transforms.TryGetValue(id, out transform);
        }
    }
}
