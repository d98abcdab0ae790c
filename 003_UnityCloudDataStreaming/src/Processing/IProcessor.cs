/*
 * Declares a disposable processor that runs asynchronously with cancellation, plus a wait for its
 * idle state that returns a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Processing
{
    interface IProcessor : IDisposable
    {
        Task ExecuteAsync(CancellationToken token);
        Task<bool> WaitIdleStateAsync(CancellationToken token);
    }
}
