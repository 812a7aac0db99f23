/*
 * Adds Catch, whose continuation hands a fault of the chosen exception type to a handler, so the
 * returned task then completes normally.
 */
using System;
using System.Threading.Tasks;

namespace Garvovex.Printing.Sense.Service.Extensions
{
    public static class TaskExtensions
    {
        public static Task Catch<TException>(this Task task, Action<TException> handler) where TException : Exception
        {
            return task.ContinueWith(t =>
            {
                var exception = t.Exception?.InnerException as TException;
                if (exception != null)
                {
                    handler(exception);
                }
                else
                {
                    // Anything else is rethrown into the returned task: a fault of another type or
                    // a cancellation ends it with that exception, and a task that succeeded passes
                    // straight through.
                    t.GetAwaiter().GetResult();
                }
            });
        }
    }
}
