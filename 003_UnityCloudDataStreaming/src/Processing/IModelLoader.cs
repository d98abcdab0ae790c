/*
 * Combines a node content loader with a disposable lifetime and the id of the model stream it
 * serves.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.DataStreaming.Spatialization;
using Unity.Cloud.HighPrecision.Runtime;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface IModelLoader : INodeContentLoader, IDisposable
    {
        ModelStreamId Id { get; }
    }
}
