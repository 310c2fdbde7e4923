/*
 * Keeps a shared dictionary of waiting worker instances, keyed by worker instance id, and retries
 * them from one background thread with exponential backoff. ServiceStart launches the thread. The
 * thread reads the maximum interval, the enable flag and the workflow exclusion from options,
 * loads every waiting worker of an executing process, and then loops on syncEvent, calling
 * PerformRetry each time the event is set. Other code adds items with AddServiceToRetry, which
 * sets the event, removes them with RemoveServiceToRetry, or restarts the counts of one process
 * with ResetAutoRetryCount. PerformRetry sets the event again while items remain, so polling goes
 * on until the dictionary is empty. ServiceStop clears syncStart and sets the event so the thread
 * wakes and ends.
 */
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using FormsModel.SharedContracts.Base;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebCommonCtrls;

namespace QuaraZo.Routing
{
    /// <summary>
    /// One pending retry. NumberTries and StartTryTime set the backoff delay, and
    /// LastWorkerInstanceAttemptDate is compared with the worker's update_date to tell whether the
    /// worker changed since the last attempt.
    /// </summary>
    public class RoutingAutoRetryItem
    {
        public int WorkerInstanceId { get; set; }
        public int MainProcessInstanceId { get; set; }
        public int LastSubmissionId { get; set; }
        public DateTime StartTryTime { get; set; }
        public int NumberTries { get; set; }
        public int BpId { get; set; }
        public DateTime LastWorkerInstanceAttemptDate { get; set; }
    }

    public sealed partial class RoutingAutoRetry : ISelfManagedService
    {
        private static readonly Lazy<RoutingAutoRetry> Instance = new Lazy<RoutingAutoRetry>(() => { return new RoutingAutoRetry(); });
        /// <summary>
        /// Has the same name as the item type; in this class, member access such as TryGetValue or
        /// AddOrUpdate resolves to this dictionary, while declarations still name the type.
        /// </summary>
        public static ConcurrentDictionary<int, RoutingAutoRetryItem> RoutingAutoRetryItem = new ConcurrentDictionary<int, RoutingAutoRetryItem>();
        public static RoutingAutoRetry Current
        {
            get
            {
                return RoutingAutoRetry.Instance.Value;
            }
        }
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in InternalLoop, and several Sets made
        /// before the wait merge into a single wake-up.
        /// </summary>
        AutoResetEvent syncEvent = new AutoResetEvent(false);
        private Thread autoRepairThread;
        /// <summary>
        /// Written by ServiceStart and ServiceStop and read by the retry thread; false ends the
        /// loop and stops PerformRetry between items or while it waits on a dispatch task.
        /// </summary>
        private bool syncStart = false;
        /// <summary>
        /// In seconds, it caps the backoff delay; InternalLoop sets it from options, and if parsing
        /// fails TryParse leaves it at 0.
        /// </summary>
        private int maxRepeatInterval = 0;
        /// <summary>
        /// Holds STLRepositoryId values of save steps that failed authentication;
        /// MarkFailedAuthenticationSTR adds to it and ResetAutoRetryCount clears it.
        /// </summary>
        HashSet<int> FailedAuthenticationSTR = new HashSet<int>();
        /// <summary>
        /// Any exception that escapes InternalLoop is passed to IgnoreExceptions instead of ending
        /// the thread with an unhandled exception.
        /// </summary>
        private static void RoutingAutoRetryEngine(Object parameter)
        {
            CommonUtility.IgnoreExceptions(() =>
            {
                ((RoutingAutoRetry)parameter).InternalLoop();
            });
        }
        public void ServiceStart(object[] args)
        {
            try
            {
                // syncStart is set before the thread starts so the first loop check sees true;
                // setting the event now makes the first WaitOne return at once, which runs a retry
                // pass right after the startup load.
                syncStart = true;
                syncEvent.Set();
                autoRepairThread = new Thread(new ParameterizedThreadStart(RoutingAutoRetryEngine));
                autoRepairThread.IsBackground = true;
                autoRepairThread.Name = "RoutingAutoRetry";
                autoRepairThread.Start(this);
                FormsLoggingService.Current.LogInfo("Routing engine auto retry thread started successfully.", "Routing engine onStart evt");
            }
            catch (Exception)
            {
                autoRepairThread = null;

            }
        }
        public void ServiceStop()
        {
            try
            {
                syncStart = false;
                // Setting the event wakes a thread blocked in WaitOne, which then sees syncStart
                // false and leaves; Join waits for that, and an in-progress dispatch stops being
                // awaited within about a second.
                syncEvent.Set();
                if (autoRepairThread != null)
                    autoRepairThread.Join();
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
                autoRepairThread = null;
            }
        }

        public void AddServiceToRetry(cf_bp_worker_instances wi)
        {
            using (LFFormsEntities persistenceContext = new LFFormsEntities())
            {
                using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                {
                    try
                    {
                        if (wi != null)
                        {
                            // The resume record gives the last submission id to pass to the
                            // dispatcher; without one, 0 is used.
                            cf_bp_worker_instnc_to_resume instance_resumed = cf_bp_worker_instnc_to_resume.GetInstanceResumedByWorkerIntanceId(context, wi.instance_id);
                            int submissionIdToUse = instance_resumed?.last_submission_id ?? 0;
                            RoutingAutoRetryItem item = new RoutingAutoRetryItem()
                            {
                                WorkerInstanceId = wi.instance_id,
                                MainProcessInstanceId = wi.bp_instance_id,
                                NumberTries = 1,
                                StartTryTime = System.DateTime.UtcNow,
                                LastSubmissionId = submissionIdToUse,
                                BpId = wi.cf_bp_main_instances.cf_bp_processes.bp_id ?? 0,
                            };
                            AddServiceToRetry(item);
                        }
                    }
                    catch (Exception exAutoRetry)
                    {
                        // Logged at info level; the worker is not queued when building the item
                        // fails.
                        FormsLoggingService.Current.HandleInfoError(context, exAutoRetry);

                    }


                }
            }

        }
        /// <summary>
        /// Restarts backoff for one process: queued items get one try and a new start time, and
        /// waiting workers that are not queued are added.
        /// </summary>
        public void ResetAutoRetryCount(int bpId)
        {
            using (LFFormsEntities persistenceContext = new LFFormsEntities())
            {
                using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                {
                    try
                    {
                        // Clearing the set lets steps that save to failed repositories fall back
                        // to the normal backoff schedule.
                        this.FailedAuthenticationSTR.Clear();
                        OptionRepository rep = new OptionRepository(context);
                        bool excludeWorkFlowRetry = rep.GetAutoRetryExcludeWorkFlow();

                        using (IFormsEntities eF = context.GetPersistenceContext())
                        {
                            // The query selects waiting workers of executing instances of the
                            // given process; the status check below tests the same condition again
                            // on each loaded entity.
                            foreach (var itm in eF.cf_bp_worker_instances.Where(i => i.cf_bp_main_instances.cf_bp_processes.bp_id == bpId && i.cf_bp_main_instances.status == (int)RoutingInstanceStatus.Executing && (int)i.status == (int)RoutingInstanceStatus.Waiting))
                            {
                                if (itm != null && itm.status == RoutingInstanceStatus.Waiting)
                                {
                                    // Same eligibility rules as PerformRetry: workflow steps are
                                    // skipped when the exclusion option is on, and timer catch
                                    // events are never retried.
                                    if (itm.cf_bp_steps.step_sub_type != "workflow" || !excludeWorkFlowRetry)
                                    {
                                        if (!(itm.cf_bp_steps.step_type == "catchEvent" && itm.cf_bp_steps.step_sub_type == "timer"))
                                        {
                                            RoutingAutoRetryItem item = null;
                                            RoutingAutoRetryItem.TryGetValue(itm.instance_id, out item);
                                            if (item != null)
                                            {
                                                // newItem is the same reference as item, so these
                                                // assignments change the stored item directly;
                                                // TryUpdate then swaps the object for itself.
                                                RoutingAutoRetryItem newItem = item;
                                                newItem.NumberTries = 1;
                                                newItem.StartTryTime = System.DateTime.UtcNow;
                                                RoutingAutoRetryItem.TryUpdate(item.WorkerInstanceId, newItem, item);
                                            }
                                            else
                                                this.AddServiceToRetry(itm);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exAutoRetry)
                    {
                        FormsLoggingService.Current.HandleInfoError(context, exAutoRetry);

                    }


                }
            }
        }
        /// <summary>
        /// Inserts a new item or merges it into an existing one, then sets the event through
        /// Current so the one retry thread wakes, whichever instance this is called on.
        /// </summary>
        public void AddServiceToRetry(RoutingAutoRetryItem retryItem)
        {
            try
            {


                //synchornize
                RoutingAutoRetryItem.AddOrUpdate(retryItem.WorkerInstanceId, retryItem,
                                   (key, existingVal) =>
                                   {
                                       // An existing item keeps its StartTryTime and ids; with
                                       // tries back at 1 its delay is 2 s from that old start
                                       // time, so it is usually due on the next pass.
                                       existingVal.LastWorkerInstanceAttemptDate = retryItem.LastWorkerInstanceAttemptDate;
                                       existingVal.NumberTries = 1;
                                       return existingVal;
                                   });
                //awake thread
                Current.syncEvent.Set();
            }
            catch (Exception exAutoRetry)
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {
                        FormsLoggingService.Current.HandleInfoError(context, exAutoRetry);
                    }
                }
            }
        }

        public void RemoveServiceToRetry(int workerInstance)
        {
            //synchornize
            RoutingAutoRetryItem item;
            // Removing an item while its dispatch runs makes PerformRetry drop it afterwards
            // instead of counting the attempt.
            RoutingAutoRetryItem.TryRemove(workerInstance, out item);
        }

        private void InternalLoop()
        {
            WCFServiceRegistry.RoutingAutoRetry = WCFServiceStatus.Query;

            using (LFFormsEntities persistenceContext = new LFFormsEntities())
            {
                // create context for auto retry thread
                using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                {
                    // A thread started by ServiceStart is already named "RoutingAutoRetry", so
                    // this only names a thread that arrives without a name.
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = "RoutingAutoRetryEngine";

                    try
                    {
                        //initialize the repositories for this thread
                        OptionRepository repo = new OptionRepository(context);
                        bool enabled = true;
                        // The default string is used when the option is absent; a value that does
                        // not parse leaves 0, which makes every item due on every pass.
                        int.TryParse(repo.GetFormsOptions(OptionKeys.AutoRetryMaxInterval, true, "43200"), out maxRepeatInterval);
                        // A value that does not parse sets enabled to false, so the loop is
                        // skipped and the thread ends.
                        bool.TryParse(repo.GetFormsOptions(OptionKeys.AutoRetryEnable, true, "true"), out enabled);
                        bool excludeWorkFlowRetry = repo.GetAutoRetryExcludeWorkFlow();


                        if (enabled)
                        {
                            // The database load happens once per thread start, before the first
                            // wait.
                            GetAllItemsWaitingRetryList();
                            while (syncStart)
                            {
                                syncEvent.WaitOne();
                                try
                                {
                                    // Checked again because ServiceStop sets the event only to
                                    // wake this thread so it can leave.
                                    if (syncStart)
                                    {
                                        PerformRetry(excludeWorkFlowRetry);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    FormsLoggingService.Current.HandleError(context, ex);
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        FormsLoggingService.Current.HandleError(context, ex);
                    }
                }
            }
        }

        private SaveToObnevioService GetSaveToObnevioServiceObject(cf_bp_steps step, RoutingEngineAppContext context)
        {
            // Returns a service only for "saveToLF" steps whose deserialized flow object is a
            // service task that holds a SaveToObnevioService; it returns null for any other step.
            if (step.step_sub_type == "saveToLF")
            {
                RoutingStep routingStep = new RoutingStep(context);
                routingStep.DeserializeFlowObject(step.definition_json);

                if (routingStep.FlowObject is ServiceTask)
                {
                    ServiceTask serviceTask = (ServiceTask)routingStep.FlowObject;

                    if (serviceTask.Service is SaveToObnevioService)
                    {
                        return (SaveToObnevioService)serviceTask.Service;

                    }
                }
            }
            return null;
        }
        /// <summary>
        /// True only for a save step whose repository id was marked as failing authentication.
        /// </summary>
        private bool IsFailedAuthenticationSTR(cf_bp_steps step, RoutingEngineAppContext context)
        {
            SaveToObnevioService svc = GetSaveToObnevioServiceObject(step, context);
            if (svc != null)
            {
                if (this.FailedAuthenticationSTR.Contains(svc.STLRepositoryId))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The mark lasts until ResetAutoRetryCount clears the set.
        /// </summary>
        public void MarkFailedAuthenticationSTR(cf_bp_steps step, RoutingEngineAppContext context)
        {
            SaveToObnevioService svc = GetSaveToObnevioServiceObject(step, context);
            if (svc != null)
            {
                this.FailedAuthenticationSTR.Add(svc.STLRepositoryId);
            }
        }
        private void PerformRetry(bool excludeWorkFlowRetry)
        {

            // Each item is due at StartTryTime plus min(maxRepeatInterval, 2^min(NumberTries, 31))
            // seconds. Items are sorted by that time, and the pass stops at the first one not yet
            // due. An item with 3 tries is due 8 s after its start; with 20 tries and a cap of
            // 43200, 2^20 = 1048576 is capped to 43200 s. OrderBy reads the whole dictionary
            // before the loop begins.
            foreach (var e in RoutingAutoRetryItem.OrderBy((z) => z.Value.StartTryTime.AddSeconds(Math.Min(maxRepeatInterval, Math.Pow(2, Math.Min(z.Value.NumberTries, 31))))).TakeWhile(z => z.Value.StartTryTime.AddSeconds(Math.Min(maxRepeatInterval, Math.Pow(2, Math.Min(z.Value.NumberTries, 31)))) < System.DateTime.UtcNow))
            {
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {

                        // Once the uncapped delay is larger than the cap, the start time is reset,
                        // so the item then comes due every maxRepeatInterval seconds instead of on
                        // every pass; with a cap of 43200 this starts at 16 tries, since 2^16 =
                        // 65536.
                        if (Math.Pow(2, Math.Min(e.Value.NumberTries, 31)) > maxRepeatInterval)
                            e.Value.StartTryTime = System.DateTime.UtcNow; //reset the timer.
                        if (!syncStart)
                            break;

                        RoutingAutoRetryItem ele = e.Value;
                        cf_bp_worker_instances worker = cf_bp_worker_instances.GetProcessWorkerInstanceById(context, ele.WorkerInstanceId);

                        // Items whose worker is gone or no longer waiting, an excluded workflow
                        // step, or a timer catch event fall through to removal at the end of the
                        // block.
                        if (worker != null && worker.status == RoutingInstanceStatus.Waiting)
                        {
                            if (worker.cf_bp_steps.step_sub_type != "workflow" || !excludeWorkFlowRetry)
                            {
                                if (!(worker.cf_bp_steps.step_type == "catchEvent" && worker.cf_bp_steps.step_sub_type == "timer"))
                                {


                                    // If update_date equals the date stored after the last
                                    // attempt, nothing has changed, so the item is kept but not
                                    // run again; it starts as DateTime's default, so the first
                                    // attempt always runs.
                                    if (worker.update_date == ele.LastWorkerInstanceAttemptDate)
                                    {
                                        // TryAdd does nothing while the key is present and puts
                                        // the item back if it was removed during this pass.
                                        RoutingAutoRetryItem.TryAdd(ele.WorkerInstanceId, ele);
                                        continue;
                                    }

                                    try
                                    {

                                        if (IsFailedAuthenticationSTR(worker.cf_bp_steps, context))
                                        {
                                            // Raising tries to at least 11 means the increment
                                            // after the run makes 12, so the next delay is 2^12 =
                                            // 4096 s unless the cap is lower.
                                            ele.NumberTries = Math.Max(ele.NumberTries, 11);
                                            ele.LastWorkerInstanceAttemptDate = System.DateTime.UtcNow;

                                        }
                                        // The dispatcher runs in a separate task; its exceptions
                                        // are swallowed, and the task's ambient context is cleared
                                        // and detached afterwards.
                                        var task = FormsTaskFactory.StartNew<RoutingEngineAppContext>(() =>
                                         {
                                             CommonUtility.IgnoreExceptions(() =>
                                             {
                                                 RoutingDispatcher dispatcher = new RoutingDispatcher();
                                                 dispatcher.RunProcess(worker.current_step_id, ele.WorkerInstanceId, 0, null, ele.MainProcessInstanceId
                                                    , ele.LastSubmissionId, true);
                                             });
                                             RoutingEngineAppContext.Current.ClearPersistenceContext();
                                             RoutingEngineAppContext.Current.Detach();
                                         }, false);

                                        // Polls once a second so a stop request is noticed during
                                        // a long dispatch; stopping leaves the task running on its
                                        // own.
                                        do
                                        {
                                            //wait for completing task or  complete the process if signaled for stopping Private Service
                                        } while (syncStart && !task.Wait(1000));

                                        // An item removed while it ran is dropped without
                                        // recording the attempt.
                                        if (!RoutingAutoRetryItem.ContainsKey(ele.WorkerInstanceId))
                                            continue;

                                        // Storing the worker's update_date lets the next pass skip
                                        // the worker when the run left it unchanged; if the date
                                        // is null, the current time is stored instead.
                                        ele.LastWorkerInstanceAttemptDate = worker.update_date ?? System.DateTime.UtcNow;
                                        ele.NumberTries = ele.NumberTries + 1;



                                    }
                                    catch
                                    { }

                                    RoutingAutoRetryItem.TryAdd(ele.WorkerInstanceId, ele);
                                    // A half-second pause between dispatched items.
                                    Thread.Sleep(500);
                                    continue;
                                }
                            }

                        }

                        // Reached only for items no longer eligible.
                        this.RemoveServiceToRetry(e.Key);

                    }
                }
            }
            if (RoutingAutoRetryItem.Any())
            {
                // Sets the event again after a one-second pause while items remain, so the loop
                // polls about once a second and waits on the event only when the dictionary is
                // empty.
                Thread.Sleep(1000);
                RoutingAutoRetry.Current.syncEvent.Set(); // this will reset it until all the entries are cleared
            }



        }

        private void GetAllItemsWaitingRetryList()
        {
            try
            {
                // get all items that are currently waiting to be retried (only on startup)
                using (LFFormsEntities persistenceContext = new LFFormsEntities())
                {
                    // create context for auto retry thread
                    using (RoutingEngineAppContext context = new RoutingEngineAppContext(persistenceContext))
                    {
                        // The query runs on persistenceContext directly; the indexer replaces
                        // existing entries, which restarts their tries at 1.
                        foreach (var worker in persistenceContext.cf_bp_worker_instances.Where(i => i.cf_bp_main_instances.status == (int)RoutingInstanceStatus.Executing && (int)i.status == (int)RoutingInstanceStatus.Waiting))
                        {
                            cf_bp_worker_instnc_to_resume instance_resumed = cf_bp_worker_instnc_to_resume.GetInstanceResumedByWorkerIntanceId(context, worker.instance_id);
                            int submissionIdToUse = instance_resumed?.last_submission_id ?? 0;
                            RoutingAutoRetryItem[worker.instance_id] = new RoutingAutoRetryItem()
                            {
                                WorkerInstanceId = worker.instance_id,
                                StartTryTime = System.DateTime.UtcNow,
                                MainProcessInstanceId = worker.bp_instance_id,
                                LastSubmissionId = submissionIdToUse,
                                NumberTries = 1,
                                BpId = worker.cf_bp_main_instances.cf_bp_processes.bp_id ?? 0
                            };
                        }
                    }
                }
            }
            catch { }
        }
    }
}
