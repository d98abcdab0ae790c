/*
 * States where a task may run: with no constraint, or on the main thread.
 */
namespace Unity.Cloud.DataStreaming.Scheduling
{
    enum TaskConstraint
    {
        None,
        MainThread
    }
}
