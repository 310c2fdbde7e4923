/*
 * Runs cycle-time prediction again and again on a single-shot timer that re-arms itself after each
 * run. The lazily created singleton reads the refresh interval and an enable flag from options
 * once, when it is constructed, and any failure there leaves predictions disabled. When enabled,
 * ServiceStart arms the timer to fire at once. Each callback runs the prediction in its own
 * persistence context, logs any error, and then schedules the next run predictionRefreshInterval
 * milliseconds later. ServiceStop disposes the timer and clears the fields, so a callback still
 * running afterwards finds either null or a disposed timer and does not reschedule.
 */
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Threading;

namespace QuaraZo.Routing
{
    public sealed class Prediction : ISelfManagedService
    {
        /// <summary>
        /// Lazy defers the constructor, and with it the option lookup, until Current is first read;
        /// its default mode builds the instance only once even when threads race.
        /// </summary>
        private static readonly Lazy<Prediction> Instance = new Lazy<Prediction>(() => { return new Prediction(); });

        public static Prediction Current
        {
            get
            {
                return Prediction.Instance.Value;
            }
        }

        private Prediction()
        {
            try
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {
                        using (OptionRepository repo = new OptionRepository(context))
                        {
                            predictionRefreshInterval = repo.GetPredictionRefreshInterval();
                            enabled = repo.ArePredictionsEnabled();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failure while reading options, such as an unreachable database, disables
                // predictions for the life of the singleton; the interval then stays 0 but is not
                // used because no timer is created.
                enabled = false;
            }
        }

        private Timer timer;
        private AutoResetEvent timerEventSignal;
        private bool enabled;
        /// <summary>
        /// Passed to Timer.Change as milliseconds, exactly as the repository returned it, with no
        /// range check.
        /// </summary>
        private int predictionRefreshInterval;

        private void UpdatePredictions(Object parameter)
        {
            //don't use external context for this operation
            using (LFFormsEntities persistenceContext = new LFFormsEntities())
            {
                using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                {

                    try
                    {
                        var query = new PredictionServices(new WebApiContext(context));
                        query.RunCycleTimePrediction();
                    }
                    catch (Exception ex)
                    {
                        FormsLoggingService.Current.HandleError(context, ex);
                    }

                    // Copying the field to a local means ServiceStop cannot null it between the
                    // check and the call; a timer disposed in between throws
                    // ObjectDisposedException, which is swallowed so a stop does not show up as an
                    // error.
                    Timer current = timer;
                    if (current != null)
                    {
                        // The due time is the interval and the period is -1, so the next run is
                        // scheduled only after this one ends and runs never overlap; with 60000
                        // and a 5 s prediction, runs start about 65 s apart.
                        try { current.Change(this.predictionRefreshInterval, -1); }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
        }

        public void ServiceStart(object[] args)
        {
            try
            {
                if (this.enabled)
                {
                    timerEventSignal = new AutoResetEvent(false);
                    // Due time 0 fires the first run at once; the event is passed as the callback
                    // state, but UpdatePredictions does not read its parameter.
                    timer = new Timer(UpdatePredictions, timerEventSignal, 0 /*start immediately*/, -1 /*single-shot*/);
                    // Reached only when the timer was created, so the registry shows the service
                    // as running only when predictions are enabled.
                    WCFServiceRegistry.Prediction = WCFServiceStatus.Query;
                    FormsLoggingService.Current.LogInfo("Prediction service thread started successfully.", "Routing engine onStart evt");

                }

            }
            catch (Exception ex)
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {
                        FormsLoggingService.Current.HandleError(context, ex);
                    }
                }
            }
        }

        public void ServiceStop()
        {
            try
            {
                if (timer != null)
                {

                    // Dispose does not wait for a callback in progress; that callback's later
                    // Change call is absorbed by the ObjectDisposedException handler in
                    // UpdatePredictions.
                    timer.Dispose();

                }

            }
            catch (Exception ex)
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {
                        FormsLoggingService.Current.HandleError(context, ex);
                    }
                }
            }
            finally
            {
                // Runs even if Dispose threw, so a later ServiceStart always builds new objects.
                timer = null;
                timerEventSignal = null;
            }
        }
    }
}
