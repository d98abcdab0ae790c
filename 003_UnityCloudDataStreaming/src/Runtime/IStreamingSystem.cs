/*
 * Extends the processor with per-frame processing and with events raised when processing begins
 * and ends.
 */
using System;
using Unity.Cloud.DataStreaming.Decoding;
using Unity.Cloud.DataStreaming.Processing;

namespace Unity.Cloud.DataStreaming.Runtime
{
    interface IStreamingSystem : IProcessor
    {
        event Action OnBeginProcessing;
        event Action OnEndProcessing;
        void ProcessFrame();
    }
}
