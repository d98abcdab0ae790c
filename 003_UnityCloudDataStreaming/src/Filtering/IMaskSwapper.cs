/*
 * A disposable object whose single operation is Swap.
 */
using System;

namespace Unity.Cloud.DataStreaming.Filtering
{
    interface IMaskSwapper : IDisposable
    {
        void Swap();
    }
}
