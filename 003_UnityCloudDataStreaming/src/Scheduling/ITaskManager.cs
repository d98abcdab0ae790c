/*
 * Declares the scheduling of a parameterless action.
 */
using System;

namespace Unity.Cloud.DataStreaming.Scheduling
{
    interface ITaskManager
    {
        void ScheduleTask(Action task);
    }
}
