using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Cloud.Common;
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class StreamingTask
    {
        static readonly UCLogger k_Logger = LoggerProvider.GetLogger("StreamingTask");

        internal static async Task ContinueWithSameThread(Task previous, Func<Task> next)
        {
            try
            {
                if (previous != null && !previous.IsCompleted)
                {
                    await previous;
                }

                await next();
            }
            catch (Exception e)
            {
                k_Logger.LogError(e);
            }
        }

        internal static Task Delay(int millisecondsDelay, CancellationToken cancellationToken = default)
        {
#if UNITY_EDITOR
            // Check if main thread, to support editor playmode exit
            if (!Application.isPlaying)
            {
                return MainThreadTask.Delay(millisecondsDelay, cancellationToken);
            }
#endif

            return Task.Delay(millisecondsDelay, cancellationToken);
        }
    }
}
