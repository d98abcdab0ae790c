/*
 * The shared loader contract: the data types a loader handles and the model stream it serves.
 */
using System.Collections.Generic;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Decoding
{
    interface ILoader
    {
        IEnumerable<DataType> SupportedDataTypes { get; }
        ModelStreamId ModelId { get; }
    }
}
