// Stand-in for part of the Unity engine: awaiting an AsyncOperation (scene loads, web requests) from async code.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class AsyncOperationAwaitableExtensions
    {
        /// <summary>Lets <c>await operation</c> resume once the operation is done (on the context that started it).</summary>
        public static AsyncOperationAwaiter GetAwaiter(this AsyncOperation operation) => new AsyncOperationAwaiter(operation);
    }

    public readonly struct AsyncOperationAwaiter : INotifyCompletion
    {
        readonly AsyncOperation m_Operation;

        internal AsyncOperationAwaiter(AsyncOperation operation)
        {
            m_Operation = operation;
        }

        public bool IsCompleted => m_Operation == null || m_Operation.isDone;

        public void OnCompleted(Action continuation) => m_Operation.completed += _ => continuation();

        public void GetResult()
        {
        }
    }
}
