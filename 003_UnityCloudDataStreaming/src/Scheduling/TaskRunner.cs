/*
 * Posted work is wrapped in a callback whose outcome is copied into a TaskCompletionSource. The
 * caller's task therefore ends with the work's result, exception or cancellation, even though Post
 * itself returns at once. Unconstrained work is handed directly to Task.Run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Cloud.DataStreaming.Scheduling
{
    /// <summary>
    /// Work with no constraint goes to the thread pool. MainThread work is posted to the given
    /// synchronization context.
    /// </summary>
    class TaskRunner : ITaskRunner
    {
        public TaskRunner(StreamingSynchronizationContext ctx)
        {
            m_Ctx = ctx;
        }

        public Task Run(Action action, TaskConstraint constraint, CancellationToken token)
        {
            // Only TaskConstraint.None goes to the pool; every other constraint value takes the
            // posted path below.
            if (constraint == TaskConstraint.None)
            {
                return RunInBackgroundAsync(action, token);
            }
            // Post returns immediately, so this source is the only link between the caller and the
            // callback's outcome.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            SendOrPostCallback task = _ =>
            {
                try
                {
                    // The token is checked once, when the context runs the callback; cancelling
                    // after the action has started has no effect.
                    if (token.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(token);
                        return;
                    }
                    action();
                    // The bool is never seen by callers, because the method returns the source's
                    // task typed as a plain Task.
                    tcs.TrySetResult(false);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            };
            m_Ctx.Post(task, null);
            return tcs.Task;
        }

        public Task<TResult> Run<TResult>(Func<TResult> func, TaskConstraint constraint, CancellationToken token)
        {
            if (constraint == TaskConstraint.None)
            {
                return RunInBackgroundAsync(func, token);
            }
            TaskCompletionSource<TResult> tcs = new TaskCompletionSource<TResult>();
            SendOrPostCallback task = _ =>
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(token);
                        return;
                    }
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            };
            m_Ctx.Post(task, null);
            return tcs.Task;
        }

        public Task Run(Func<Task> func, TaskConstraint constraint, CancellationToken token)
        {
            if (constraint == TaskConstraint.None)
            {
                return RunInBackgroundAsync(func, token);
            }
            var tcs = new TaskCompletionSource<bool>();
            // SendOrPostCallback returns void, so this lambda is async void. The context regards
            // it as finished at the first await, and exceptions from func must be caught here to
            // reach the task instead of the context.
            SendOrPostCallback task = async _ =>
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(token);
                        return;
                    }
                    await func();
                    tcs.TrySetResult(false);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            };
            m_Ctx.Post(task, null);
            return tcs.Task;
        }

        /// <summary>
        /// Task.Run observes the token only before the delegate starts; a token that is already
        /// cancelled yields a cancelled task without running the delegate.
        /// </summary>
        static Task RunInBackgroundAsync(Action action, CancellationToken token)
        {
            return Task.Run(action, token);
        }

        static Task RunInBackgroundAsync(Func<Task> func, CancellationToken token)
        {
            return Task.Run(func, token);
        }

        static Task<TResult> RunInBackgroundAsync<TResult>(Func<TResult> func, CancellationToken token)
        {
            return Task.Run(func, token);
        }

        readonly StreamingSynchronizationContext m_Ctx;
    }
}
