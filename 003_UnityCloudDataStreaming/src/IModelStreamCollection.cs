/*
 * An enumerable set of model stream IDs that adds a stream from a model source and removes
 * streams.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming
{
    interface IModelStreamCollection : IEnumerable<ModelStreamId>
    {
        ModelStream Add(ModelSource dataSource);
        void Remove(ModelStream model);
    }
}
