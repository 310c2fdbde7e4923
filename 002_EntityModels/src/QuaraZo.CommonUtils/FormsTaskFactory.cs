using System;
using System.Threading;
using System.Threading.Tasks;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Starts background work with an application context of its own: while the work runs, its thread sees
    /// that context as the current one (<see cref="threadStaticFormsAppContext"/>), and the context is
    /// disposed when the work ends.
    /// </summary>
    public static class FormsTaskFactory
    {
        /// <summary>The application context of the background work running on this thread, if any.</summary>
        [ThreadStatic]
        public static IEntityContext threadStaticFormsAppContext;

        public static Task StartNew<TContext>(Action action, bool longRunning = false) where TContext : IEntityContext, new()
        {
            return StartNew<TContext>(action, CancellationToken.None, longRunning);
        }

        public static Task StartNew<TContext>(Action action, CancellationToken cancellationToken, bool longRunning = false) where TContext : IEntityContext, new()
        {
            return Task.Factory.StartNew(() =>
            {
                var context = new TContext();
                threadStaticFormsAppContext = context;
                try
                {
                    action();
                }
                finally
                {
                    threadStaticFormsAppContext = null;
                    (context as IDisposable)?.Dispose();
                }
            }, cancellationToken, longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None, TaskScheduler.Default);
        }
    }
}
