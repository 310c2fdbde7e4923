/*
 * Keeps dashboard results precomputed by calling dashboard service Get methods for every business
 * process with enough main instances. A lazily created singleton reads its settings once in the
 * constructor. ServiceStart arms a one-shot timer that runs UpdateCache at once. UpdateCache
 * clears cache entries for processes below the threshold, refreshes each qualifying process
 * through UpdateDashboardCaches, and only then re-arms the timer, so a refresh does not start
 * while another is running. ServiceStop disposes the timer, and a re-arm that reaches the disposed
 * timer is swallowed.
 */
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Transactions;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Caching service class to update cached values.
    /// </summary>
    public sealed class CachingService : FormsModel.SharedContracts.Base.ISelfManagedService
    {
        /// <summary>
        /// Lazy runs the private constructor once, on first access to Current, and by default is
        /// thread-safe.
        /// </summary>
        private static Lazy<CachingService> Instance = new Lazy<CachingService>(() => new CachingService());

        /// <summary>
        /// Current instance of the caching service.
        /// </summary>
        public static CachingService Current => Instance.Value;

        /// <summary>
        /// Supplies both values to the showTenant and isAdmin loops.
        /// </summary>
        private ReadOnlyCollection<bool> allBools = new ReadOnlyCollection<bool>(new List<bool>() { true, false });
        /// <summary>
        /// Date ranges whose dashboards are refreshed; the constructor turns them into their
        /// description strings.
        /// </summary>
        private ReadOnlyCollection<DateRangeType> cachedDateRanges = new ReadOnlyCollection<DateRangeType>(new List<DateRangeType>()
            {
                DateRangeType.Today,
                DateRangeType.Month,
                DateRangeType.Last30Days,
                DateRangeType.Week,
                DateRangeType.Last7Days
            });

        /// <summary>
        /// One-shot timer: it has no period and is re-armed at the end of each UpdateCache run.
        /// </summary>
        private System.Threading.Timer timer;
        private System.Threading.AutoResetEvent timerEventSignal;

        /// <summary>
        /// Passed to Timer.Change as a delay in milliseconds between one refresh ending and the
        /// next starting.
        /// </summary>
        private int cacheRefreshInterval;
        /// <summary>
        /// A process qualifies only when its global process has strictly more main instances than
        /// this value.
        /// </summary>
        private int minInstancesToCacheDashboard;
        private bool enabled;
        private string timezone;
        private ReadOnlyCollection<string> dateRangeParameters;

        private CachingService()
        {
            // Any failure while reading settings disables the service instead of letting the
            // exception escape through Lazy. If that happens, dateRangeParameters stays null, but
            // ServiceStart then starts nothing.
            try
            {
                using (var context = new CymeTixEntities())
                using (var routingContext = new RoutingEngineAppContext(context))
                using (var optionService = new OptionRepository(routingContext))
                using (var userService = new UserRepository(routingContext))
                {
                    cacheRefreshInterval = optionService.GetCacheRefreshInterval();
                    minInstancesToCacheDashboard = optionService.GetMinInstancesToCacheDashboard();
                    enabled = optionService.IsDashboardCacheEnabled();
                    timezone = userService.GetServerTimeZone();
                }

                // Five descriptions plus the null entry give six date filters, so each process
                // gets 6 × 2 × 2 = 24 filter combinations.
                List<string> dateRangeStringFilters = cachedDateRanges.Select(r => r.GetDescriptionFromEnumValue()).ToList();
                dateRangeStringFilters.Add(null); // To include cache entries where dateRange == null
                dateRangeParameters = new ReadOnlyCollection<string>(dateRangeStringFilters);
            }
            catch (Exception)
            {
                enabled = false;
            }
        }

        /// <summary>
        /// Finds the public instance Get method on T by name and invokes it with args under a
        /// ReadUncommitted scope. The result is discarded. Any failure is logged and not rethrown,
        /// so one failing dashboard does not stop the remaining calls.
        /// </summary>
        private void MakeApiCall<T>(RoutingEngineAppContext routingContext, object instance, object[] args)
        {
            TransactionOptions options = new TransactionOptions { IsolationLevel = IsolationLevel.ReadUncommitted };
            MethodInfo method = typeof(T).GetMethod("Get", BindingFlags.Public | BindingFlags.Instance);

            try
            {
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, options))
                {
                    // We already know which rows to update before-hand. This avoids an update lock,
                    // allowing the application to stay responsive during cache refresh.
                    method.Invoke(instance, args);
                    // Without Complete, disposing the scope rolls the transaction back.
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(routingContext, ex);
            }
        }

        private void UpdateDashboardCaches(ObnevioIdentity adminId, int bpid)
        {
            // Loops over date range, tenant flag and admin flag, one iteration per filter
            // combination.
            foreach (string dateRange in dateRangeParameters)
                foreach (bool showTenant in allBools)
                    foreach (bool isAdmin in allBools)
                    {
                        // Each combination gets a fresh context, and the MAXDOP 1 hint limits
                        // query parallelism during the refresh.
                        using (CymeTixEntities context = new CymeTixEntities())
                        using (new HintScope(context, "MAXDOP 1"))
                        using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(context))
                        {
                            // One serialized filter is shared by all three services in this
                            // iteration; Unspecified keeps dates free of time zone conversion.
                            string filter = JsonConvert.SerializeObject(
                                new PerformanceDashboardFilter(timezone, dateRange, isAdmin, showTenant),
                                new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified });

                            // The operational dashboard is refreshed only for admin combinations,
                            // which is 12 of the 24 per process.
                            if (isAdmin)
                            {
                                OperationalDashboardServices opDash = new OperationalDashboardServices(routingContext, adminId, filter);
                                // Because Get is invoked by reflection, these values must match
                                // its parameter list in count and type, or Invoke throws (and the
                                // error is logged).
                                object[] parameters = new object[]
                                {
                                    bpid, "name,operationalDashboards,totalInProgress,totalSuspended,userTaskInProgress,userTaskSuspended,milestoneTotals,userTotals,userTotalAvailable,teamTotals,teamTotalUnassigned,dashboardId,isAdmin,taskRunningTotals,instanceByMilestone,instanceSummary", "all", "all", -1, true
                                };
                                MakeApiCall<OperationalDashboardServices>(routingContext, opDash, parameters);
                            }

                            InstancePerformanceServices instanceService = new
                                InstancePerformanceServices(routingContext, adminId, "dashboardName,dashboardId,instanceSummary,completedCount,canceledCount,terminatedCount,stageMetrics,name,totalCount,stageId,canvasOrder,stepsOccurrenceSummary,type,typeDisplayname,cycleTime,instanceCycleTime", filter, 5);
                            MakeApiCall<InstancePerformanceServices>(routingContext, instanceService, new object[]
                            {
                                bpid, "overdue", true
                            });

                            TaskPerformanceServices taskService = new
                                TaskPerformanceServices(routingContext, adminId, "dashboardName,dashboardId,taskSummary,completedCount,canceledCount,terminatedCount,skippedCount,totalOnTime,totalOverdue,taskDueDateMetrics,name,stepId,totalCount,taskLengthMetrics,cycleTime", filter, 5);
                            MakeApiCall<TaskPerformanceServices>(routingContext, taskService, new object[]
                            {
                                bpid, "overdue", true
                            });
                        }
                    }
        }

        /// <summary>
        /// Clears the cache of each invalid process, then commits all the changes once through
        /// TryCommit.
        /// </summary>
        private void DeleteInvalidatedEntries(RoutingEngineAppContext routingContext, IQueryable<cf_business_processes> invalidBps)
        {
            using (BusinessProcessRepository bpService = new BusinessProcessRepository(routingContext))
            {
                foreach (cf_business_processes bp in invalidBps)
                {
                    bpService.ClearCache(bp);
                }
                routingContext.TryCommit(0);
            }
        }

        private void UpdateCache(object parameter)
        {
            EntityModelHelper.SuspendExecutionStrategy = true;
            using (CymeTixEntities context = new CymeTixEntities())
            using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(context))
            using (BusinessProcessRepository bpService = new BusinessProcessRepository(routingContext))
            {
                try
                {
                    // Kept as an expression so it translates to SQL and can be negated with Not
                    // for the invalid set. With a threshold of 100, a process with 100 main
                    // instances is excluded and one with 101 is cached.
                    Expression<Func<cf_business_processes, bool>> minInstancesFilter = bp =>
                        bp.is_deleted != (short)1 &&
                        bp.cf_bp_processes.Where(p => p.is_global == 1).FirstOrDefault().cf_bp_main_instances.Count() > minInstancesToCacheDashboard;
                    // The list is built here, so the later per-process contexts do not depend on
                    // this query.
                    List<int> bpsToCache = bpService.All.Where(minInstancesFilter).Select(bp => bp.bp_id).ToList();

                    // BPs with cache entries but that don't have enough main instances
                    IQueryable<cf_business_processes> invalidBps = bpService.All
                        .Include("cf_blobcache")
                        .Where(bp => bp.cf_blobcache.Any())
                        .Where(minInstancesFilter.Not());
                    
                    // invalidBps is deferred, so its query runs during the loop inside
                    // DeleteInvalidatedEntries.
                    DeleteInvalidatedEntries(routingContext, invalidBps);

                    // This fixed identity is passed to every dashboard service during the refresh.
                    ObnevioIdentity adminId = new ObnevioIdentity("", "", "NO_SID_005", 0, -5);

                    foreach (int bpid in bpsToCache)
                    {
                        UpdateDashboardCaches(adminId, bpid);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }

            // Schedules the next run only after this one has finished. If ServiceStop has disposed
            // the timer meanwhile, the ObjectDisposedException is ignored; if timer is already
            // null, nothing is scheduled.
            try { timer?.Change(cacheRefreshInterval, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        // ISelfManagedService implementation

        /// <summary>
        /// Called when service starts.
        /// </summary>
        /// <param name="args">The args.</param>
        public void ServiceStart(object[] args)
        {
            try
            {
                // When the service is disabled, no timer is created and the registry status is
                // left unchanged.
                if (enabled)
                {
                    timerEventSignal = new System.Threading.AutoResetEvent(false);
                    // A due time of 0 starts the first refresh immediately on a thread-pool
                    // thread; Infinite stops it from repeating on its own.
                    timer = new System.Threading.Timer(new System.Threading.TimerCallback(UpdateCache), timerEventSignal, 0, Timeout.Infinite);
                    FormsModel.SharedContracts.WCFServiceRegistry.Caching = FormsModel.SharedContracts.WCFServiceStatus.Running;
                    FormsLoggingService.Current.LogInfo("Caching service thread started successfully.", "Routing engine onStart evt");
                }
            }
            catch (Exception ex)
            {
                using (var context = new CymeTixEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(context))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
        }

        /// <summary>
        /// Called when service stops.
        /// </summary>
        public void ServiceStop()
        {
            try
            {
                // Disposing does not wait for a refresh that is already running. That run ends at
                // the guarded Change call in UpdateCache.
                timer?.Dispose();
            }
            catch (Exception ex)
            {
                using (var context = new CymeTixEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(context))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            finally
            {
                // Clearing the references lets a later ServiceStart create a new timer and signal.
                timer = null;
                timerEventSignal = null;
            }
        }
    }
}
