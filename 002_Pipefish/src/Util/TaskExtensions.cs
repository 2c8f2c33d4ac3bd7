/*
 * Adds a timeout race and an exception rewrap to tasks.
 */
using System;
using System.Diagnostics.Contracts;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Pipefish.Util
{
    internal static class TaskExtensions
    {
        public static async Task<T> WithTimeout<T>(
            [NotNull] this Task<T> task, TimeSpan timeout)
        {
            var completedTask =
                await TaskEx.WhenAny(task, TaskEx.Delay(timeout));
            // Also checks IsCompleted, so a task that finishes alongside the delay still returns
            // its result; the timeout does not cancel the task.
            if (completedTask == task || task.IsCompleted)
                return task.Result;

            throw new TimeoutException("A response was not received within " + timeout);
        }

        public static Task WithFullStackTrace(this Task task)
        {
            Contract.Requires(task != null);
            return task.ContinueWith(t =>
            {
                // Cancelled tasks have no Exception, so they pass through as success.
                if (t.Exception == null) 
                    return;
                throw new AggregateException(t.Exception);
            });
        }
    }
}
