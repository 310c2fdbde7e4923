/*
 * Runs the auto-trigger pass once, on a background thread started by ServiceStart, by calling
 * PerformAllTriggers through AutoTriggerServiceProxy. If that call throws,
 * RetryPerformAutoTriggerSyncer waits and tries again. Retrying stops on success, when the count
 * runs out, or once ServiceStop has cleared the static syncAutoTriggerSyncer flag. ServiceStop
 * then joins the thread.
 */
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.EntityModels;
using System;
using System.Threading;

namespace QuaraZo.Routing
{
    public sealed class AutoTriggerSyncer : ISelfManagedService
    {
        private static Lazy<AutoTriggerSyncer> Instance = new Lazy<AutoTriggerSyncer>(() => { return new AutoTriggerSyncer(); });

        private Thread syncThread;
        /// <summary>
        /// Static so the static retry method can read it. It is true from ServiceStart until
        /// ServiceStop.
        /// </summary>
        private static bool syncAutoTriggerSyncer = false;
        private const int MAX_RETRY_COUNT = 10;
        /// <summary>
        /// Milliseconds slept before each retry, so 10 seconds.
        /// </summary>
        private const int PROXY_WAIT_TIME = 10000;

        public static AutoTriggerSyncer Current
        {
            get
            {
                return Instance.Value;
            }
        }

        private AutoTriggerSyncer()
        {
        }

        //In some specific cases, this operation might fail. We will retry 10 times after the current attempt.
        static void RetryPerformAutoTriggerSyncer(AutoTriggerSyncer syncer, int retryCount = MAX_RETRY_COUNT)
        {
            // Each call checks the flag first, so retries stop once ServiceStop clears it. A
            // failure recurses with retryCount one lower. Starting from 10, calls run with 10 down
            // to 0; the call with 0 still sleeps and tries once but does not recurse again.
            if (syncAutoTriggerSyncer)
            {
                Thread.Sleep(PROXY_WAIT_TIME);
                try
                {
                    syncer.PerformAllTriggers();
                }
                catch
                {
                    if (retryCount > 0)
                    {
                        RetryPerformAutoTriggerSyncer(syncer, retryCount = retryCount - 1);
                    }
                }
            }
        }

        private static void PerformAutoTriggerSyncer(object parameter)
        {
            var syncer = parameter as AutoTriggerSyncer;
            try
            {
                // The Timer status is set Running before the first attempt, whether or not that
                // attempt succeeds.
                WCFServiceRegistry.Timer = WCFServiceStatus.Running;
                syncer.PerformAllTriggers();
            }
            catch
            {
                RetryPerformAutoTriggerSyncer(syncer);
            }
        }

        public void ServiceStart(object[] args)
        {
            try
            {
                syncAutoTriggerSyncer = true;
                this.syncThread = new Thread(PerformAutoTriggerSyncer);
                // A background thread does not keep the process alive if ServiceStop never joins
                // it.
                this.syncThread.IsBackground = true;
                this.syncThread.Name = "PerformAutoTriggerSyncer";
                this.syncThread.Start(this);

                CommonUtils.FormsLoggingService.Current.LogInfo("Timer service thread started successfully.",
                    "Routing engine onStart evt");
            }
            catch (Exception ex)
            {
                using (LFFormsEntities entity = new LFFormsEntities())
                {
                    using (var appContext = new RoutingEngineAppContext(entity))
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                        // Clearing the field after a failed start makes ServiceStop skip Join.
                        this.syncThread = null;
                    }
                }
            }
        }

        private void PerformAllTriggers()
        {
            ((IAutoTriggerServiceProxy)new AutoTriggerServiceProxy()).PerformAllTriggers();
        }

        public void ServiceStop()
        {
            try
            {
                syncAutoTriggerSyncer = false;
                if (this.syncThread != null)
                {
                    // Join blocks until the worker returns. With the flag already false, that wait
                    // is at most the current sleep and call of a retry already in progress.
                    this.syncThread.Join();
                }
            }
            catch (Exception ex)
            {
                using (LFFormsEntities entity = new LFFormsEntities())
                {
                    using (var appContext = new RoutingEngineAppContext(entity))
                    {
                        CommonUtils.FormsLoggingService.Current.HandleError(appContext, ex);
                    }
                }
            }
            finally
            {
                syncThread = null;
            }
        }
    }
}
