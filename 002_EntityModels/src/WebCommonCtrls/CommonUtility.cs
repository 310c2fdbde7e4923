using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace WebCommonCtrls
{
    /// <summary>
    /// Runs work whose failure the caller does not care about, or retries it, or unwraps the aggregate
    /// exceptions of tasks.
    /// </summary>
    public static class CommonUtility
    {
        /// <summary>
        /// Runs <paramref name="action"/>; an exception it throws is written to the trace and goes no further.
        /// </summary>
        public static void IgnoreExceptions(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Ignored: {0}", ex);
            }
        }

        /// <summary>
        /// Runs the asynchronous <paramref name="action"/>; an exception it throws is written to the trace and goes no further.
        /// </summary>
        public static async Task IgnoreExceptionsAsync(Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Ignored: {0}", ex);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> up to <paramref name="retryTimes"/> times until it succeeds.
        /// </summary>
        /// <param name="action">The work.</param>
        /// <param name="retryTimes">How many times to try (at least once).</param>
        /// <param name="errorMessage">The message of the last failure, when none succeeded.</param>
        /// <returns>Whether one try succeeded.</returns>
        public static bool Execute(Action action, int retryTimes, ref string errorMessage)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    if (attempt >= retryTimes)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="func"/> (typically one that waits for a task) and, where it fails with an
        /// <see cref="AggregateException"/> of one exception, throws that exception instead.
        /// </summary>
        public static T UnwrapAggregateException<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (AggregateException ex)
            {
                AggregateException flat = ex.Flatten();
                if (flat.InnerExceptions.Count == 1)
                {
                    ExceptionDispatchInfo.Capture(flat.InnerExceptions[0]).Throw();
                }
                throw;
            }
        }
    }
}
