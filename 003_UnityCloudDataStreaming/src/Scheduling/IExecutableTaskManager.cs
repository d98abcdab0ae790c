/*
 * Extends the task manager with counts of main-thread and thread-pool tasks, and a method that
 * runs a main-thread task.
 */
using System.Collections.Concurrent;

namespace Unity.Cloud.DataStreaming.Scheduling
{
    interface IExecutableTaskManager : ITaskManager
    {
        int MainThreadTasks { get; }
        int ThreadPoolTasks { get; }
        void ExecuteMainThreadTask();
    }
}
