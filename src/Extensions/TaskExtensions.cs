/*
 * Runs a synchronous step after a task only when it succeeds, and returns a task that carries the
 * first failure or cancellation along the chain.
 */
using System;
using System.Threading.Tasks;

namespace zaldeRia.Setup.Extensions
{
    public static class TaskExtensions
    {
        public static Task Then(this Task task, Action<Task> continuation)
        {
            var completionSource = new TaskCompletionSource<object>();

            // ExecuteSynchronously runs this check on the thread that completes the task.
            task.ContinueWith(previous =>
            {
                if (previous.IsFaulted)
                {
                    // Passes the inner exceptions on rather than the AggregateException, and the
                    // continuation is skipped.
                    completionSource.TrySetException(previous.Exception.InnerExceptions);
                }
                else if (previous.IsCanceled)
                {
                    completionSource.TrySetCanceled();
                }
                else
                {
                    try
                    {
                        continuation(previous);
                        // The result is set only after the continuation returns; an exception it
                        // throws faults the returned task instead.
                        completionSource.TrySetResult(null);
                    }
                    catch (Exception exception)
                    {
                        completionSource.TrySetException(exception);
                    }
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            return completionSource.Task;
        }
    }
}
