/*
 * Decides whether the routing engine is throttled, using two measures: the average number of
 * submissions per second over a sliding window, and the number of async processes in progress. A
 * one-second timer rotates a queue of per-second counts, keeps LastTenSeconds equal to the sum of
 * the queue, and recomputes IsRoutingEngineDisabled. StartNewSubmission and the async counters
 * supply those figures. The window length, rate threshold and async limit are read from options at
 * start; if reading fails, the field defaults stay.
 */
using QuaraZo.CommonUtils;
using System;
using System.Collections.Concurrent;
using System.Threading;
using WebCommonCtrls;
using QuaraZo.EntityModels;
using FormsModel.SharedContracts;

namespace QuaraZo.Routing
{
    public class RoutingEngineThrottler
    {


        /// <summary>
        /// Recomputed on each timer tick and each change to the async count.
        /// </summary>
        public static bool IsRoutingEngineDisabled = false;
        private static Timer _timer;
        private static int NUMBER_OF_SECONDS = 10;
        private static int THROTTLE_THRESHOLD = 50;
        private static int NUMBER_ASYNC_ALLOWED = 25;
        private static ConcurrentQueue<int> SubmissionCountHistory = new ConcurrentQueue<int>();
        private static int ConcurrentSubmissions = 0;
        /// <summary>
        /// Despite its name, it holds the sum over NUMBER_OF_SECONDS buckets, whatever that window
        /// is.
        /// </summary>
        private static int LastTenSeconds = 0;
        private static int CurrentNumberAyncProcessesWorkedOn = 0;

        public static void StartDynamicThrottlingService()
        {
            CommonUtility.IgnoreExceptions(() =>
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(persistenceContext))
                    {
                        CommonUtility.IgnoreExceptions(() =>
                        {
                            NUMBER_OF_SECONDS = routingContext.OptionRepository.GetThrottleInterval();
                            THROTTLE_THRESHOLD = routingContext.OptionRepository.GetThrottleThreshold();
                            NUMBER_ASYNC_ALLOWED = routingContext.OptionRepository.GetThrottleMaxCount();
                        });
                    }
                }

                WCFServiceRegistry.RoutingEngineThrottler = WCFServiceStatus.Query;
                // Fills the queue with zeros up to one bucket per second of the window, so each
                // tick removes the oldest bucket and the running sum starts at 0.
                while (SubmissionCountHistory.Count < NUMBER_OF_SECONDS)
                {
                    SubmissionCountHistory.Enqueue(0);
                }

                // Fires at once and then every 1000 ms, one bucket per tick.
                _timer = new Timer(e => _update(), null, 0, 1000);
                FormsLoggingService.Current.LogInfo("Routing engine throttler thread started successfully.", "Routing engine onStart evt");
            });
        }

        private static void _update()
        {
            // Trace with a 10 s window and threshold 50: 600 submissions in the buckets give 600 /
            // 10 = 60 > 50, so the engine is marked disabled.
            SubmissionCountHistory.TryDequeue(out int oldest);
            SubmissionCountHistory.Enqueue(ConcurrentSubmissions);
            LastTenSeconds += ConcurrentSubmissions;
            LastTenSeconds -= oldest;
            CheckIsRoutingEngineDisabled();
            ConcurrentSubmissions = 0;
        }
        public static void StopDynamicThrottlingService()
        {
            // Emptying the queue lets a later start fill it again to the window length.
            while (!SubmissionCountHistory.IsEmpty)
            {
                SubmissionCountHistory.TryDequeue(out int _);
            }

            // Stops the timer without disposing it; a restart creates a new timer.
            _timer?.Change(-1, -1);
            FormsLoggingService.Current.LogInfo("Routing engine throttler thread stopped successfully.", "Routing engine onStop evt");
        }
        public static void StartNewSubmission()
        {
            Interlocked.Increment(ref ConcurrentSubmissions);
        }

        public static void AddAsyncWorkingOnCount()
        {
            Interlocked.Increment(ref CurrentNumberAyncProcessesWorkedOn);
            CheckIsRoutingEngineDisabled();
        }

        public static void DecrementAsyncWorkingOnCount()
        {
            Interlocked.Decrement(ref CurrentNumberAyncProcessesWorkedOn);
            CheckIsRoutingEngineDisabled();
        }

        public static void CheckIsRoutingEngineDisabled()
        {
            // && binds tighter than ||: disabled when a nonzero async limit is exceeded (limit 25,
            // 26 running) or when the average rate is above the threshold; a limit of 0 turns off
            // the async check.
            IsRoutingEngineDisabled = NUMBER_ASYNC_ALLOWED != 0 && NUMBER_ASYNC_ALLOWED < CurrentNumberAyncProcessesWorkedOn
                || (((double)LastTenSeconds) / ((double)NUMBER_OF_SECONDS)) > THROTTLE_THRESHOLD;
        }
    }
}
