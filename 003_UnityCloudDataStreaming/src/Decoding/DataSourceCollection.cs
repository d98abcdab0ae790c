/*
 * An observable dictionary that maps each model stream id to its model source.
 */
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Utilities;

namespace Unity.Cloud.DataStreaming.Decoding
{
    class DataSourceCollection : ObservableDictionary<ModelStreamId, ModelSource>
    {
    }
}
