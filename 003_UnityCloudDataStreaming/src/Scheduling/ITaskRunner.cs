/*
 * Declares how an action, a value-returning function or a task-returning function is run under a
 * TaskConstraint. Each form can be cancelled and returns a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Scheduling
{
    interface ITaskRunner
    {    
        Task Run(Action action, TaskConstraint constraint, CancellationToken token);
        Task<TResult> Run<TResult>(Func<TResult> func, TaskConstraint constraint, CancellationToken token);
        Task Run(Func<Task> func, TaskConstraint constraint, CancellationToken token);
    }
}
