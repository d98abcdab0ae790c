using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming
{
    sealed partial class AsyncStreamingSystem
    {
        /// <summary>
        /// Runs the processor until the token is cancelled.
        /// </summary>
        public Task ExecuteAsync(CancellationToken token)
        {
            return m_Processor.ExecuteAsync(token);
        }
    }
}
