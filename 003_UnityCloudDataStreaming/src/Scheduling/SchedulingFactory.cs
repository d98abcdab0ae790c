/*
 * Single creation point for the scheduling types: main-thread and thread-pool task managers, and a
 * task runner bound to a given streaming synchronization context.
 */
namespace Unity.Cloud.DataStreaming.Scheduling
{
    static class SchedulingFactory
    {
        public static IExecutableTaskManager CreateMainThreadTaskManager()
        {
            return new MainThreadTaskManager();
        }

        public static IExecutableTaskManager CreateThreadPoolTaskManager()
        {
            return new ThreadPoolTaskManager();
        }

        public static ITaskRunner CreateTaskRunner(StreamingSynchronizationContext ctx)
        {
            return new TaskRunner(ctx);
        }
    }
}
