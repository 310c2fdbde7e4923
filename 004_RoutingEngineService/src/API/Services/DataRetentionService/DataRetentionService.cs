/*
 * Runs a once-a-day data purge on a one-shot timer. A lazy singleton creates the timer in
 * ServiceStart. Each firing reads the schedule and batch limits from the option repository. If the
 * current UTC time is within a minute of the scheduled time, it removes expired process-instance
 * data, then instance statistics, then attachments, using global settings and then per-process or
 * per-dataset settings. Batches shrink after failures, and the run stops early once an optional
 * end time passes. Shared fields carry the schedule, the batch limits and the deletion counts from
 * the callback into the purge helpers.
 */
using Forms.Persistence.EntityFramework.Repositories;
using Forms.Persistence.EntityFramework.Repositories.Variables;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Attachments;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using FormsResource.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace QuaraZo.Routing
{
    /// <summary>
    /// DataRetentionService class handles service onStart and onStop events for Data Purging operations.
    /// </summary>
    public sealed class DataRetentionService : ISelfManagedService
    {
        /// <summary>
        /// Instance-count threshold for global instance purges. At or below it, all matching ids
        /// are computed in one query; above it they are gathered process by process.
        /// </summary>
        private static readonly int LARGE_INSTANCE_LIMIT = 100000;
        /// <summary>
        /// Lazy singleton backing Current; the private constructor leaves this as the only way to
        /// get an instance.
        /// </summary>
        private static Lazy<DataRetentionService> Instance = new Lazy<DataRetentionService>(() => { return new DataRetentionService(); });
        /// <summary>
        /// One-shot timer: every due time set on it uses a period of -1, so each firing must
        /// reschedule the next one.
        /// </summary>
        private Timer timer;
        private AutoResetEvent timerEventSignal;
        /// <summary>
        /// Next UTC moment the purge should run; always moved forward in whole days from today's
        /// midnight plus scheduledTime.
        /// </summary>
        private DateTime nextTriggerredTime;
        /// <summary>
        /// Times of day, taken as offsets from UTC midnight, at which the purge starts and
        /// (optionally) must stop.
        /// </summary>
        private TimeSpan scheduledTime;
        private TimeSpan stoppedTime;
        /// <summary>
        /// Absolute UTC cutoff after which batch loops return early; null means the run has no end
        /// time.
        /// </summary>
        private DateTime? stoppedDatetime;
        /// <summary>
        /// Batch sizes for attachment and instance purges, read from options at every timer firing;
        /// each clearing pass copies them and may halve its copy on failures.
        /// </summary>
        private int fileRetentionLimit;
        private int instRetentionLimit;
        /// <summary>
        /// Totals for the current run, reset at its start and written to the finish log message.
        /// </summary>
        private int fileHasBeenDeleted;
        private int instanceHasBeenDeleted;


        /// <summary>
        /// Instance property for this class.
        /// </summary>
        public static DataRetentionService Current => Instance.Value;


        /// <summary>
        /// To remove attachments that are not deleted.
        /// the results are ordered by id
        /// </summary>
        private string GetAttachmentNotDeleted = @"select top {1} DT.bp_data_id as 'id' from dbo.cf_bp_data DT
    inner join dbo.cf_bp_data_attachment_mapping MP on MP.bp_data_id = DT.bp_data_id
    inner join dbo.cf_bp_attachment_data AD on AD.attachment_id = MP.attachment_id 
    where attribute_id = {0} and AD.is_deleted = 0 and (AD.storage_type is NULL or AD.storage_type = 0) and DT.bp_data_id > {2} order by id";

        private DataRetentionService() { }

        /// <summary>
        /// Timer callback. It reloads settings, runs the four purges only when it fires within a
        /// minute of today's scheduled UTC time, then re-arms the timer for the next scheduled
        /// time. Any exception is logged and the timer is re-armed for one day later.
        /// </summary>
        private void DataRetention(object parameter)
        {
            // Counters are reset here so the finish message reports only this run's deletions.
            this.fileHasBeenDeleted=0;

            this.instanceHasBeenDeleted=0;
            using (LFFormsEntities formsDbContext = new LFFormsEntities())
            using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(formsDbContext))
            {
                try
                {
                    using (OptionRepository optionRepository = new OptionRepository(routingContext))
                    {
                        this.scheduledTime = optionRepository.GetDataRetentionScheduledTime();
                        this.stoppedTime = optionRepository.GetDataRetentionScheduledEndTime();
                        this.fileRetentionLimit = optionRepository.GetAttachmentRetentionLimits();
                        this.instRetentionLimit = optionRepository.GetInstanceRetentionLimits();
                        // Example: scheduled time 02:00 gives today at 02:00 UTC, even if that
                        // moment has already passed; the loop after the purge moves it forward.
                        nextTriggerredTime = DateTime.UtcNow.Date.Add(scheduledTime);
                        // The purge runs only inside a one-minute window either side of the
                        // scheduled time. Example: fired at 01:59:30 for 02:00 gives 0.5 minutes
                        // and runs; fired at 10:00 does not run and only reschedules.
                        if (Math.Abs((DateTime.UtcNow - nextTriggerredTime).TotalMinutes) < 1)
                        {
                            if (optionRepository.GetDataRetentionScheduledEndTimeEnabled())
                            {
                                this.stoppedTime = optionRepository.GetDataRetentionScheduledEndTime();
                                // The end time is placed on the same UTC day as the start.
                                this.stoppedDatetime = DateTime.UtcNow.Date.Add(stoppedTime);
                                // An end time earlier than the start time means the window crosses
                                // midnight. Example: start 22:00 and end 04:00 gives a stop time
                                // of tomorrow at 04:00.
                                if (stoppedTime.CompareTo(scheduledTime) < 0)
                                {
                                    this.stoppedDatetime = this.stoppedDatetime.Value.AddDays(1);
                                }
                            }
                            else
                            {
                                // With no end time enabled, the batch loops never stop early.
                                this.stoppedDatetime = null;
                            }
                            FormsLoggingService.Current.LogInfo(Resources.STR_DATA_MAINTENANCE_START, "Data maintenance service");

                            // Instance purges run before attachment purges, and global settings
                            // are applied before per-process or per-dataset settings.
                            this.PurgeInstanceWithGlobalSetting(routingContext, optionRepository);
                            this.PurgeInstanceWithProcessSetting(routingContext, optionRepository);

                            this.PurgeAttachmentWithGlobalSetting(routingContext, optionRepository);
                            this.PurgeAttachmentWithVariableSetting(routingContext, optionRepository);

                            FormsLoggingService.Current.LogInfo(String.Format(Resources.STR_DATA_MAINTENANCE_FINISHED, this.fileHasBeenDeleted, this.instanceHasBeenDeleted), "Data maintenance service");
                            // After a completed run, today's slot is consumed, so the next trigger
                            // is the same time tomorrow.
                            nextTriggerredTime = nextTriggerredTime.AddDays(1);
                        }
                    }

                    // Advances in whole days until the trigger is in the future. Example: 02:00
                    // today with the time now 10:00 becomes 02:00 tomorrow, about 16 hours or
                    // 57,600,000 ms away.
                    while (nextTriggerredTime.CompareTo(DateTime.UtcNow)<0)
                    {
                        nextTriggerredTime = nextTriggerredTime.AddDays(1);
                    }
                    int millisecond = 0;
                    try { 
                        // Convert.ToInt32 throws OverflowException when the millisecond delay
                        // exceeds int.MaxValue, which is about 24.8 days.
                        millisecond = Convert.ToInt32((nextTriggerredTime - DateTime.UtcNow).TotalMilliseconds);
                        timer.Change(millisecond, -1);
                    }
                    catch (OverflowException)
                    {
                        // Fallback delay of one day (86,400,000 ms) when the computed delay does
                        // not fit in an int.
                        timer.Change(Convert.ToInt32(TimeSpan.FromDays(1).TotalMilliseconds), -1);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                    // The null-conditional call allows for the timer being gone, since ServiceStop
                    // sets it to null.
                    timer?.Change(Convert.ToInt32(TimeSpan.FromDays(1).TotalMilliseconds), -1);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the filter for data rows whose attachments may be removed: the submission was
        /// created before limitDate and the main instance is in one of the four terminated
        /// statuses. It is compiled and applied in memory to rows already loaded.
        /// </summary>
        private Expression<Func<cf_bp_data, bool>> GetAttachmentNeedToClean(DateTime limitDate)
        {
            return Utility.And(Utility.And(((cf_bp_data d) => true), 
                (d => d.cf_submissions.date_created.CompareTo(limitDate) < 0)), 
                (d => d.cf_submissions.cf_bp_main_instances.status == (int)MainInstanceStatus.Term || 
                    d.cf_submissions.cf_bp_main_instances.status == (int)MainInstanceStatus.TermCancel ||
                    d.cf_submissions.cf_bp_main_instances.status == (int)MainInstanceStatus.TermError ||
                    d.cf_submissions.cf_bp_main_instances.status == (int)MainInstanceStatus.TermTimeoutIncomplete));
        }

        /// <summary>
        /// Runs raw SQL against a short-lived context. ToList materializes the rows before the
        /// context is disposed, so the returned IQueryable is an in-memory sequence, not a database
        /// query.
        /// </summary>
        public static IQueryable<T> GetDataFromDB<T>(string query)
        {
            using (var context = new LFFormsEntities())
            {
                return context.ConvertToObjectContext().ExecuteStoreQuery<T>(query).ToList().AsQueryable();
            }
        }

        /// <summary>
        /// Removes expired attachments dataset by dataset. With globalClearing, it uses the global
        /// retention days on "doc" datasets (all of them when the global setting is locked,
        /// otherwise those not keeping their own setting). Without it, it uses each dataset's own
        /// retention days. Ids are paged in ascending order, and each page runs on a fresh context.
        /// A failed delete halves the batch size and retries the same page, up to five times per
        /// call.
        /// </summary>
        private void DoAttachementClearing(RoutingEngineAppContext routingContext, OptionRepository optionRepository, bool globalClearing)
        {
            using (var datasetRepository = new DatasetRepository(routingContext))
            {
                try
                {
                    int attachmentRetentionDays = optionRepository.GetAttachmentRetentionDays();
                    // Stays at its default until one of the branches sets it; for per-dataset
                    // clearing it is set inside the loop.
                    DateTime cutOff = new DateTime();
                    IQueryable<cf_bp_dataset> datasets;
                    if (globalClearing)
                    {
                        if (optionRepository.GetGlobalFileRetentionLocked())
                        {
                            datasets = datasetRepository.All.Where(v => v.attribute_type == "doc");
                        }
                        else
                        {
                            datasets = datasetRepository.All.Where(v => v.attribute_type == "doc" &&  v.attachment_retention_enabled == false);  //filter by keep files to false
                        }
                        // Example: 30 retention days gives a cutoff 30 days before now, and
                        // submissions created before it qualify.
                        cutOff = DateTime.UtcNow.AddDays(attachmentRetentionDays * -1);  //retention days
                    }
                    else
                    {
                        //only on dataset level and filter by keep files to true
                        datasets = datasetRepository.All.Where(v => v.attachment_retention_enabled == true &&  v.attachment_retention_days>0); 
                    }

                    // Local copy of the batch size, so halving after failures affects only this
                    // call. The failure count is likewise shared across all datasets in the call.
                    var tempCleaningLimit = this.fileRetentionLimit;
                    int loopCount = 0;
                    foreach (var dataset in datasets)
                    {
                        if (!globalClearing)
                        {
                            // Per-dataset cutoff; Value is safe here because the query above kept
                            // only datasets with attachment_retention_days > 0.
                            cutOff = DateTime.UtcNow.AddDays(dataset.attachment_retention_days.Value * -1);
                        }

                        var whereClause = this.GetAttachmentNeedToClean(cutOff);
                        List<int> bpData = new List<int>();
                        List<int> removeAttachmentBPDataIds = new List<int>();

                        // Keyset paging cursor: each query returns ids greater than this value,
                        // ordered by id, starting above 0.
                        int fetchStart = 0;

                        while (true)
                        {
                            using (LFFormsEntities formsDbContext = new LFFormsEntities())
                            using (RoutingEngineAppContext formRoutingContext = new RoutingEngineAppContext(formsDbContext))
                            {
                                // Returning once the end time has passed also skips the
                                // RefreshUsingStoreData call at the end of this method.
                                if(this.stoppedDatetime.HasValue && DateTime.UtcNow.CompareTo(this.stoppedDatetime) > 0)
                                {
                                    return;
                                }
                                // Fills the SQL template as {0} attribute id, {1} batch size (TOP)
                                // and {2} last id already seen. If repeated halving brings the
                                // batch size to 0, TOP 0 returns no rows and the loop ends for
                                // this dataset.
                                var query = string.Format(GetAttachmentNotDeleted, dataset.attribute_id, tempCleaningLimit, fetchStart);
                                bpData = GetDataFromDB<BPDataDC>(query).Select(d => d.Id).ToList();

                                if (bpData.Count == 0)
                                {
                                    break;
                                }
                                var tempFetchStart = fetchStart;
                                // The cursor moves to the last id of this page before filtering,
                                // so a page whose rows do not qualify is still skipped next time;
                                // tempFetchStart keeps the old value so a failed delete can reread
                                // the page.
                                fetchStart = bpData.Last();

                                // Loads the page's data rows that have both a submission and a
                                // main instance, which the compiled filter dereferences.
                                var tempBPData = formRoutingContext.GetPersistenceContext().cf_bp_data.Where(d => bpData.Contains(d.bp_data_id) && d.cf_submissions!=null && d.cf_submissions.cf_bp_main_instances!=null).ToList();

                                // Nothing on this page can be evaluated, so the next page is read
                                // from the already advanced cursor.
                                if (tempBPData.Count == 0)
                                    continue;

                                try
                                {
                                    // A failure while evaluating the filter is logged and the page
                                    // is skipped rather than aborting the dataset.
                                    removeAttachmentBPDataIds = tempBPData.Where(whereClause.Compile()).Select(d => d.bp_data_id).ToList();
                                }
                                catch (Exception ex)
                                {
                                    FormsLoggingService.Current.HandleError(formRoutingContext, ex);
                                    continue;
                                }


                                try
                                {

                                    FormsLoggingService.Current.LogInfo(string.Format(Resources.STR_FILE_BATCH_DELETE_STARTED, DateTime.Now.ToString()), "Data Maintenance");
                                    //do not continue as there's a db deadlock risk
                                    cf_bp_data.DeleteAttachment(formRoutingContext, removeAttachmentBPDataIds.ToArray());
                                    FormsLoggingService.Current.LogInfo(string.Format(Resources.STR_FILE_BATCH_DELETE_FINISHED, DateTime.Now.ToString()), "Data Maintenance");

                                    // Counts data-row ids whose attachments were sent for deletion
                                    // in this batch.
                                    this.fileHasBeenDeleted += removeAttachmentBPDataIds.Count();
                                }
                                catch (Exception ex)
                                {

                                    // On a failed delete, the batch size is halved and the cursor
                                    // is reset to reread the same page. Example: 1000 becomes 500,
                                    // 250, 125, 62 and 31; a sixth failure in this call is
                                    // rethrown to the outer catch, which logs it and ends the
                                    // clearing.
                                    ++loopCount;
                                    if (loopCount <= 5)
                                    {
                                        tempCleaningLimit = tempCleaningLimit / 2;
                                        FormsLoggingService.Current.LogInfo(String.Format(Resources.STR_FILE_BATCH_LIMIT_CHANGED, tempCleaningLimit), "Data Maintenance");
                                        //whether deleted or not continue to fetching
                                        fetchStart = tempFetchStart;
                                    }
                                    else
                                    {
                                        // Rethrowing ends all remaining datasets for this call;
                                        // the outer catch only logs.
                                        throw ex;
                                    }
                                }
                                finally
                                {
                                    // The connection is disposed explicitly on every path, before
                                    // the using blocks dispose the context.
                                    formsDbContext.ConvertToObjectContext().Connection.Dispose();
                                }

                            }
                            // A full collection after each page keeps memory from growing across
                            // many batches of loaded entities.
                            System.GC.Collect();
                        }
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            // Reloads the outer context from the store after this clearing pass.
            routingContext.RefreshUsingStoreData();


        }

        private void PurgeAttachmentWithGlobalSetting(RoutingEngineAppContext routingContext, OptionRepository optionRepository)
        {
            //globally purging setting enabled
            if (optionRepository.GetAttachmentRetentionEnabled() &&  optionRepository.GetAttachmentRetentionDays()>0)
            {
                DoAttachementClearing(routingContext, optionRepository, true);
            }
        }

        private void PurgeAttachmentWithVariableSetting(RoutingEngineAppContext routingContext, OptionRepository optionRepository)
        {
            //process and table purging
            if (!optionRepository.GetGlobalFileRetentionLocked()) //if there is no global setting 
            {
                DoAttachementClearing(routingContext, optionRepository, false);
            }
        }

        /// <summary>
        /// Builds the instance filter for the given set of process ids. With keepAnalyticsData
        /// (data purge), it matches instances whose submission data is not yet removed. With
        /// keepSubmissionData (stats purge), it matches instances whose data is already removed but
        /// whose stats are not. Both also require a terminated status and an end date before
        /// limitDate.
        /// </summary>
        private Expression<Func<cf_bp_main_instances, bool>> GetInstanceNeedToPurge(DateTime limitDate, int[] bpIdList, bool keepAnalyticsData, bool keepSubmissionData)
        {
            Expression<Func<cf_bp_main_instances, bool>> whereClause = (i => true);
            if (keepAnalyticsData)
            {

                whereClause = Utility.And(whereClause, i => i.submission_data_removed == false);
            }

            if (keepSubmissionData)
            {
                // A stats purge only reaches instances whose submission data was already removed.
                whereClause = Utility.And(whereClause, i => i.stats_removed == false && i.submission_data_removed == true);
            }

            whereClause = Utility.And(whereClause, i => i.status == (int)MainInstanceStatus.Term || 
            i.status == (int)MainInstanceStatus.TermCancel || 
            i.status == (int)MainInstanceStatus.TermError ||
            i.status == (int)MainInstanceStatus.TermTimeoutIncomplete);

            // The process id must be non-null and in bpIdList, and the instance must have an end
            // date, for the comparison with limitDate.
            whereClause = Utility.And(whereClause, i => i.cf_bp_processes.bp_id != null && bpIdList.Contains(i.cf_bp_processes.bp_id.Value) && i.end_date != null && i.end_date.Value.CompareTo(limitDate) < 0);
            return whereClause; 
        }

        /// <summary>
        /// Same filter as the array overload, but for a single process id. It is used when
        /// instances are gathered process by process.
        /// </summary>
        private Expression<Func<cf_bp_main_instances, bool>> GetInstanceNeedToPurge(DateTime limitDate, int bpId, bool keepAnalyticsData, bool keepSubmissionData)
        {
            Expression<Func<cf_bp_main_instances, bool>> whereClause = (i => true);
            if (keepAnalyticsData)
            {

                whereClause = Utility.And(whereClause, i => i.submission_data_removed == false);
            }

            if (keepSubmissionData)
            {
                whereClause = Utility.And(whereClause, i => i.stats_removed == false && i.submission_data_removed == true);
            }

            whereClause = Utility.And(whereClause, i => i.status == (int)MainInstanceStatus.Term || 
            i.status == (int)MainInstanceStatus.TermCancel || 
            i.status == (int)MainInstanceStatus.TermError ||
            i.status == (int)MainInstanceStatus.TermTimeoutIncomplete);

            whereClause = Utility.And(whereClause, i => i.cf_bp_processes.bp_id == bpId && i.end_date != null && i.end_date.Value.CompareTo(limitDate) < 0);
            return whereClause;
        }

        /// <summary>
        /// Purges instances either as a data purge (keepAnalyticsData) or as a stats purge
        /// (keepSubmissionData), using global or per-process settings. Ids are collected into
        /// toDelete and deleted in batches of tempCleaningLimit. Each batch uses a fresh context,
        /// and the time limit is checked before each batch.
        /// </summary>
        private void DoInstanceClearing(RoutingEngineAppContext routingContext, OptionRepository optionRepository, bool keepAnalyticsData, bool keepSubmissionData, bool globalClearing)
        {
            using (var bpRepository = new BusinessProcessRepository(routingContext))
            {
                try
                {
                    int instanceDateRetentionDays = optionRepository.GetInstanceDataRetentionDays();
                    int instanceStatsRetentionDays = optionRepository.GetInstanceStatsRetentionDays();
                    DateTime cutOff = new DateTime();

                    List<int> toDelete = new List<int>();

                    IQueryable<cf_business_processes> bpList;
                    // Global clearing covers every process when the matching global setting is
                    // locked; otherwise it covers only processes that do not enable their own
                    // setting. Per-process clearing takes processes that enable their own setting
                    // with positive days.
                    if (globalClearing)
                    {
                        if (keepAnalyticsData)
                        {
                            if (optionRepository.GetGlobalInstanceDataRetentionLocked())
                            {
                                bpList = bpRepository.All;
                            }
                            else
                            {
                                bpList = bpRepository.All.Where(bp => bp.instance_data_retention_enabled == false);
                            }
                            // Data purges use the global data retention days, and stats purges use
                            // the global stats retention days.
                            cutOff = DateTime.UtcNow.AddDays(instanceDateRetentionDays * -1);
                        }
                        else
                        {
                            if (optionRepository.GetGlobalInstanceStatsRetentionLocked())
                            {
                                bpList = bpRepository.All;
                            }
                            else
                            {
                                bpList = bpRepository.All.Where(bp => bp.instance_stats_retention_enabled == false);
                            }
                            cutOff = DateTime.UtcNow.AddDays(instanceStatsRetentionDays * -1);
                        }
                    }
                    else
                    {
                        if (keepAnalyticsData)
                        {
                            bpList = bpRepository.All.Where(bp => bp.instance_data_retention_enabled == true && bp.instance_data_retention_days > 0);
                        }
                        else
                        {
                            bpList = bpRepository.All.Where(bp => bp.instance_stats_retention_enabled == true && bp.instance_stats_retention_days > 0);
                        }
                    }

                    // Local batch size that DeleteMainInstance halves through ref on failure.
                    // loopCount is shared by every batch in this call.
                    var tempCleaningLimit = this.instRetentionLimit;
                    int loopCount = 0;

                    //If there is not too much data, 
                    //then pre calculate the ids to delete for all processes before start purging,
                    //otherwise collect them process by process
                    if (globalClearing && new MainInstanceRepository(routingContext).All.Count() <= LARGE_INSTANCE_LIMIT)
                    {
                        // Reached only for global clearing when the total instance count is at
                        // most LARGE_INSTANCE_LIMIT; all matching ids are then gathered at once
                        // and deleted by the loop at the end.
                        using (LFFormsEntities formsDbContext = new LFFormsEntities())
                        using (RoutingEngineAppContext formRoutingContext = new RoutingEngineAppContext(formsDbContext))
                        using (MainInstanceRepository mainInstanceRepository = new MainInstanceRepository(formRoutingContext))
                        {
                            var bpIDArray = bpList.Select(item => item.bp_id).ToArray();
                            Expression<Func<cf_bp_main_instances, bool>> whereClause = GetInstanceNeedToPurge(cutOff, bpIDArray, keepAnalyticsData, keepSubmissionData);

                            // Where with a compiled delegate binds to Enumerable.Where, so
                            // instance rows are loaded and filtered in memory rather than in SQL.
                            toDelete = mainInstanceRepository.AllIncludingProcess.Where(whereClause.Compile()).Select(i => i.bp_instance_id).ToList();
                        }
                    }
                    else
                    {
                        // Large or per-process case: each process tops toDelete up to
                        // instRetentionLimit and deletes full batches. It moves on when fewer than
                        // a batch remain, and leftovers are carried into later processes and the
                        // final loop.
                        foreach (var bp in bpList)
                        {
                            // Per-process clearing uses that process's stats or data days; Value
                            // is safe because bpList kept only positive day counts.
                            if (!globalClearing)
                            {

                                if (!keepAnalyticsData)
                                {
                                    cutOff = DateTime.UtcNow.AddDays(bp.instance_stats_retention_days.Value * -1);
                                }
                                else
                                {
                                    cutOff = DateTime.UtcNow.AddDays(bp.instance_data_retention_days.Value * -1);
                                }
                            }
                            var whereClause = GetInstanceNeedToPurge(cutOff, bp.bp_id, keepAnalyticsData, keepSubmissionData);
                            List<int> tempToDelete = new List<int>();
                            while (true)
                            {
                                using (LFFormsEntities formsDbContext = new LFFormsEntities())
                                using (RoutingEngineAppContext formRoutingContext = new RoutingEngineAppContext(formsDbContext))
                                using (MainInstanceRepository mainInstanceRepository = new MainInstanceRepository(formRoutingContext))
                                {
                                    if (this.stoppedDatetime.HasValue && DateTime.UtcNow.CompareTo(this.stoppedDatetime) > 0)
                                    {
                                        return;
                                    }

                                    //Delete one by one to prevent performance issue when deleting with instance stats.
                                    var initialDeleteLimit = this.instRetentionLimit - toDelete.Count();
                                    // Only fetches while the queue is below the configured limit.
                                    // Example: limit 1000, and the batch size halved to 500 after
                                    // a failure, with 1000 queued: no fetch, and 500 are deleted
                                    // next.
                                    if (initialDeleteLimit > 0)
                                    {
                                        // Already deleted instances no longer match the filter, so
                                        // repeated fetches return the next instances.
                                        tempToDelete = mainInstanceRepository.AllIncludingProcess.Where(whereClause.Compile()).Take(initialDeleteLimit).Select(i => i.bp_instance_id).ToList();
                                        toDelete.AddRange(tempToDelete);
                                        if (tempToDelete.Count == 0)
                                        {
                                            break;
                                        }
                                    }

                                    // Fewer queued ids than one batch moves on to the next
                                    // process; the final loop deletes what remains.
                                    if (toDelete.Count() >= tempCleaningLimit)
                                    {
                                        var removeInstanceBPDataIds = toDelete.Take(tempCleaningLimit).ToList();
                                        bool instanceDeleted = false;
                                        try
                                        {
                                            // A failed delete returns false after halving
                                            // tempCleaningLimit, so the same ids are retried with
                                            // a smaller batch.
                                            instanceDeleted = this.DeleteMainInstance(removeInstanceBPDataIds, keepAnalyticsData, keepSubmissionData, mainInstanceRepository, ref tempCleaningLimit, ref loopCount);
                                        }
                                        finally
                                        {
                                            formsDbContext.ConvertToObjectContext().Connection.Dispose();
                                        }
                                        if (instanceDeleted)
                                        {
                                            this.instanceHasBeenDeleted += removeInstanceBPDataIds.Count();
                                            // Only the deleted prefix is dropped from the queue.
                                            toDelete = toDelete.Skip(removeInstanceBPDataIds.Count()).ToList();
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                System.GC.Collect();
                            }
                        }
                    }

                    // Deletes whatever is still queued: the whole precomputed list, or leftovers
                    // from the per-process loop. A failed batch keeps the queue unchanged, and
                    // after five halvings the next failure is rethrown to the outer catch.
                    while (toDelete.Count > 0)
                    {
                        using (LFFormsEntities formsDbContext = new LFFormsEntities())
                        using (RoutingEngineAppContext formRoutingContext = new RoutingEngineAppContext(formsDbContext))
                        using (MainInstanceRepository mainInstanceRepository = new MainInstanceRepository(formRoutingContext))
                        {

                            if (this.stoppedDatetime.HasValue && DateTime.UtcNow.CompareTo(this.stoppedDatetime) > 0)
                            {
                                return;
                            }
                            // Take never exceeds the remaining count, so the last batch may be
                            // smaller than the limit.
                            var removeInstanceBPDataIds = toDelete.Take(tempCleaningLimit).ToList();
                            bool instanceDeleted = false;
                            try
                            {
                                instanceDeleted = this.DeleteMainInstance(removeInstanceBPDataIds, keepAnalyticsData, keepSubmissionData, mainInstanceRepository, ref tempCleaningLimit, ref loopCount);
                            }
                            finally
                            {
                                formsDbContext.ConvertToObjectContext().Connection.Dispose();
                            }

                            if (instanceDeleted)
                            {
                                this.instanceHasBeenDeleted += removeInstanceBPDataIds.Count();
                                toDelete = toDelete.Skip(removeInstanceBPDataIds.Count()).ToList();
                            }
                        }
                        System.GC.Collect();
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            // Reloads the outer context from the store after this clearing pass.
            routingContext.RefreshUsingStoreData();
        }


        /// <summary>
        /// Deletes one batch of instances and returns true on success. For a data purge
        /// (keepSubmissionData false), attachments for the instances are removed first. On failure
        /// it increments the caller's failure count, halves the caller's batch size (this ref
        /// parameter, not the field), logs it and returns false. Once the count exceeds five it
        /// rethrows instead.
        /// </summary>
        private bool DeleteMainInstance(List<int> instancesToDelete, bool keepAnalyticsData, bool keepSubmissionData, MainInstanceRepository instanceRepository, ref int instRetentionLimit, ref int limitChangeCount)
        {
            try
            {
                FormsLoggingService.Current.LogInfo(string.Format(Resources.STR_INSTACNE_BATCH_DELETE_STARTED, DateTime.Now.ToString()), "Data Maintenance");
                // Stats purges skip attachment deletion, because their filter only matches
                // instances whose submission data is already removed.
                if (keepSubmissionData==false)
                {
                    // Delete attachements
                    using (LFFormsEntities formsDbContext = new LFFormsEntities())
                    using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(formsDbContext))
                    {
                        AttachmentHelper.Instance.DeleteAttachmentForInstances(routingContext, instancesToDelete);
                    }
                }
               
                // The flags are passed through so the repository removes only the data or only the
                // stats part.
                instanceRepository.DeleteMainInstances(instancesToDelete.ToArray(), keepAnalyticsData, keepSubmissionData);

                FormsLoggingService.Current.LogInfo(string.Format(Resources.STR_INSTACNE_BATCH_DELETE_FINISHED, DateTime.Now.ToString()), "Data Maintenance");

                return true;
            }
            catch (Exception ex)
            {
                // Example: batch size 1000 after five failures is 31; the sixth failure rethrows.
                limitChangeCount += 1;
                if (limitChangeCount <= 5)
                {
                    instRetentionLimit = instRetentionLimit / 2;
                    FormsLoggingService.Current.LogInfo(String.Format(Resources.STR_INSTANCE_BATCH_LIMIT_CHANGED, instRetentionLimit), "Data Maintenance");

                }
                else
                {
                    throw ex;
                }
            }
            // Reached only after a handled failure, so the caller keeps its queue and retries with
            // the halved size.
            return false;
        }


        /// <summary>
        /// Global instance purges: the data purge runs first and the stats purge second, each only
        /// when it is enabled with a positive number of days.
        /// </summary>
        private void PurgeInstanceWithGlobalSetting(RoutingEngineAppContext routingContext, OptionRepository optionRepository)
        {
            if (optionRepository.GetInstanceDataRetentionEnabled() && optionRepository.GetInstanceDataRetentionDays()>0)
            {
                DoInstanceClearing(routingContext, optionRepository, true, false, true);
            }

            if (optionRepository.GetInstanceStatsRetentionEnabled() && optionRepository.GetInstanceStatsRetentionDays()>0)
            {
                DoInstanceClearing(routingContext, optionRepository, false, true, true);
            }
        }

        /// <summary>
        /// Per-process purges run unless the matching global setting is locked, which makes the
        /// global pass cover every process.
        /// </summary>
        private void PurgeInstanceWithProcessSetting(RoutingEngineAppContext routingContext, OptionRepository optionRepository)
        {
            if (!optionRepository.GetGlobalInstanceDataRetentionLocked())
            {
                DoInstanceClearing(routingContext, optionRepository, true, false, false);
            }

            if (!optionRepository.GetGlobalInstanceStatsRetentionLocked())
            {
                DoInstanceClearing(routingContext, optionRepository, false, true, false);
            }
        }

        /// <summary>
        /// Replaces the timer with a new one that fires immediately once. The callback then runs
        /// now, and it reschedules itself.
        /// </summary>
        public void ResetTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
            }

            this.timer = new Timer(DataRetention, timerEventSignal, 0, -1);
        }
        /// <summary>
        /// Service onStart event handler.
        /// </summary>
        /// <param name="args"></param>
        public void ServiceStart(object[] args)
        {
            try
            {
                this.timerEventSignal = new AutoResetEvent(false);
                // Due time 0 fires the first check immediately, and period -1 disables automatic
                // repeats.
                this.timer = new Timer(this.DataRetention, this.timerEventSignal, 0, -1);
                WCFServiceRegistry.DataRetention = WCFServiceStatus.Running;
                FormsLoggingService.Current.LogInfo($"Data Retention service thread started successfully.", "Routing engine onStart evt");
            }
            catch (Exception ex)
            {
                using (LFFormsEntities formsDbContext = new LFFormsEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(formsDbContext))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }

        }

        /// <summary>
        /// Service onStop event handler.
        /// </summary>
        public void ServiceStop()
        {
            try
            {
                // Disposing the timer stops further scheduled firings.
                this.timer?.Dispose();
            }
            catch (Exception ex)
            {
                using (LFFormsEntities formsDbContext = new LFFormsEntities())
                using (RoutingEngineAppContext routingContext = new RoutingEngineAppContext(formsDbContext))
                {
                    FormsLoggingService.Current.HandleError(routingContext, ex);
                }
            }
            finally
            {
                // Clearing the fields in finally leaves the service ready for a later
                // ServiceStart, even if disposal threw.
                this.timer = null;
                this.timerEventSignal = null;
            }
        }
    }
}
