using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebCommonCtrls;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Dispatch a specific process instance routing based on the input
    /// </summary>
    internal partial class RoutingDispatcher
    {
        /// <summary>
        /// Current routing context
        /// </summary>
        IRoutingContext RoutingContext { get; set; }
        /// <summary>
        /// threadCount is the number of rotating locks configured by users on FormOptions to allow different thread to run a same process.
        /// </summary>
        static int threadCount = 0;
        /// <summary>
        /// rotatingLocks represents all the locks that are in used between different threads, the library won't hold a lock if thread pool contains only one available execution context.
        /// </summary>
        static Dictionary<int, object> rotatingLocks = null;
        /// <summary>
        /// An indicator of if the current execution for a process is entering dangers loop.
        /// </summary>
        bool dangerousLoop;
        /// <summary>
        /// Object for create rotateLock
        /// </summary>
        static object objectCreateRotatingLocks = new object();

        /// <summary>
        /// User to mark current worker<->Task are occupied by some threads
        /// </summary>
        static ConcurrentDictionary<string, int> WorkingStep = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Constructor used to obtain the number of rotating locks needed.
        /// </summary>
        public RoutingDispatcher()
        {
            // Double-checked init: the lock table is built once per process and shared by all
            // dispatchers.
            if (threadCount == 0)
            {
                lock (objectCreateRotatingLocks)
                {
                    if (threadCount == 0)
                    {
                        rotatingLocks = new Dictionary<int, object>();
                        using (IOptionRepository optionRepo = new OptionRepository(RoutingEngineAppContext.Current))
                        {
                            // If this returns 0, threadCount stays 0 and every later construction
                            // reads the option again.
                            int threads = optionRepo.GetRoutingThreads();
                            for (int i = 0; i < threads; i++)
                            {
                                rotatingLocks[i] = new object();
                            }
                            // Set last so that a nonzero threadCount is only seen once the lock
                            // table has been filled.
                            threadCount = threads;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Workflow tasks will call the solution engine through this method first. This method will start from current step, execute current steps, and then search for subsequent steps. A loop of executing and searching will take place until no subsequent steps can be found and an end event is reached.
        /// A new instance / WI step will be created for a subprocess WI step, while a new execution will be launched for a subprocess gateway step.
        /// </summary>
        public void RunProcess(int currentStepId, int processWorkerInstanceId, int processId, int boundaryEventStepId, SubmissionDataSet inputData = null, int mainProcessInstanceId = 0, int refMainProcessInstanceId = 0, int lastSubmissionId = 0, PaymentParams paymentParams = null)
        {
            bool holdWorkingLock = false;
            try
            {
                // A step id of 0 means the run starts from a boundary event, so that event's step
                // id forms the working key.
                holdWorkingLock = TestCanWorkOnItem(processWorkerInstanceId, currentStepId == 0 ? boundaryEventStepId : currentStepId, false);
                // The context is built even when another thread holds the item; only execution is
                // skipped.
                this.RoutingContext = new RoutingContext(currentStepId, processWorkerInstanceId, processId, boundaryEventStepId, inputData, mainProcessInstanceId, refMainProcessInstanceId, paymentParams);
                if (holdWorkingLock)
                {
                    this.RoutingContext.LastSubmissionId = lastSubmissionId;
                    ExecuteSteps(processWorkerInstanceId);
                }
            }
            finally
            {
                if (holdWorkingLock)
                {
                    // Must use the same key expression as the claim above, or the entry would
                    // never be removed.
                    ClearCurrentlyWorkingOnItem(processWorkerInstanceId, currentStepId == 0 ? boundaryEventStepId : currentStepId);
                }
            }
        }

        /// <summary>
        /// This function will try to get a lock by current main process instance Id with guarantee that when it is the withdrawn and resubmit operation, there will have not two routing thread running.
        /// </summary>
        /// <param name="currentStepId">The Id of the route step the routing process is currently computing and that is about to be executed.</param>
        /// <param name="processWorkerInstanceId">The worker instance's id of the route step the routing process is currently computing and that is about to be executed.</param>
        /// <param name="boundaryEventStepId">The step Id of the parent boundary event.</param>
        /// <param name="inputData">The submission data of the latest execution of this process.</param>
        /// <param name="mainProcessInstanceId">Current main process instance Id.</param>
        /// <param name="lastSubmissionId">The last task submission id of this task.</param>
        /// <param name="autoRetrying">Indicate whether this a auto retrying process or an interact with admin portal manipulating button clicking process.</param>
        /// <param name="paymentParams">used to verify the selling item should be sold, which should be stored to the WI.</param>
        /// <param name="action">The action that the coming routing will take.</param>
        public void RunProcess(int currentStepId, int processWorkerInstanceId, int boundaryEventStepId, SubmissionDataSet inputData, int mainProcessInstanceId, int lastSubmissionId,
            bool autoRetrying, PaymentParams paymentParams = null, RoutingContinuationEvent continuationEvent = null, ActionType action = ActionType.Normal, string comment = null)
        {
            // Runs for the same main instance share a rotating lock, so a withdraw and a resubmit
            // of one instance cannot route at the same time.
            lock (GetLock(mainProcessInstanceId))
            {
                bool holdWorkingLock = false;
                try
                {
                    holdWorkingLock = TestCanWorkOnItem(processWorkerInstanceId, currentStepId, autoRetrying);
                    // The worker instance id is passed by ref, so the constructor may replace it;
                    // the calls below use the updated value.
                    this.RoutingContext = new RoutingContext(currentStepId, ref processWorkerInstanceId, boundaryEventStepId, inputData ?? new SubmissionDataSet(), mainProcessInstanceId, autoRetrying, paymentParams, action);
                    if (holdWorkingLock)
                    {
                        this.RoutingContext.ContinuationEvent = continuationEvent;
                        this.RoutingContext.LastSubmissionId = lastSubmissionId;
                        ExecuteSteps(processWorkerInstanceId, action, currentStepId, comment);
                    }
                }
                finally
                {
                    if (holdWorkingLock)
                    {
                        ClearCurrentlyWorkingOnItem(processWorkerInstanceId, currentStepId);
                    }
                }
            }
        }

        /// <summary>
        /// Example: worker instance 12, step 5 gives "W12S5". Worker instance 0 gives no key, so
        /// that item is not tracked.
        /// </summary>
        private string GetWorkingStepIndex(int workerInstance, int stepId)
        {
            if (workerInstance != 0) { return string.Format(@"W{0}S{1}", workerInstance, stepId); }
            return null;
        }
        /// <summary>
        /// Picks a lock by id modulo threadCount. Example: id 17 with 4 locks uses lock 1.
        /// </summary>
        private object GetLock(int id)
        {
            int lockerIndex = id % threadCount;
            if (!rotatingLocks.ContainsKey(lockerIndex))
            {
                // An index with no table entry gets a fresh object, which no other caller shares.
                return new object();
            }
            else
            {
                return rotatingLocks[lockerIndex];
            }
        }
        /// <summary>
        /// Returns true only for the first claimant of a worker instance and step pair. A later
        /// claim bumps the count and is refused.
        /// </summary>
        private bool TestCanWorkOnItem(int workerInstance, int stepId, bool autoRetrying)
        {
            string stepIndex = GetWorkingStepIndex(workerInstance, stepId);
            if (stepIndex != null)
            {
                // Claims are counted atomically, so two threads racing on one key cannot both see
                // 1.
                int count = WorkingStep.AddOrUpdate(stepIndex, 1, (string k, int v) => v += 1);

                if (count != 1)
                {
                    LFFormsException dbException = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_LFRL_DUPLICATE_WI_WORKING_ON, Array.Empty<object>());
                    // Auto retries are expected to collide, so they log at info level rather than
                    // as errors.
                    if (!autoRetrying)
                    {
                        FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, dbException, Array.Empty<object>());
                    }
                    else
                    {
                        FormsLoggingService.Current.HandleInfoError(RoutingEngineAppContext.Current, dbException, Array.Empty<object>());
                    }
                }
                // The refused caller does not clear the key; the holder removes it entirely when
                // it finishes.
                return count == 1;
            }
            return true;
        }
        private void ClearCurrentlyWorkingOnItem(int workerInstance, int stepId)
        {
            string stepIndex = GetWorkingStepIndex(workerInstance, stepId);
            if (stepIndex != null)
            {
                WorkingStep.TryRemove(stepIndex, out _);

            }
        }

        /// <summary>
        /// Executing all steps of current execution iteration.
        /// </summary>
        private void ExecuteSteps(int processWorkerInstanceId, ActionType action = ActionType.Normal, int stepIdToAct = -1, string comment = null)
        {
            // A thread that arrives after another has already advanced this step stops here
            // without running anything.
            if (StepHasBeenProcessedAlready())
            {
                return;
            }

            // The requested action applies to at most one matching step, across all passes of the
            // loop.
            bool skipped = false;
            Exception executionException = null;
            do
            {
                // Boundary and catch events run before end events, and end events before other
                // steps.
                foreach (var currentStep in RoutingContext.CurrentRoutingStepList.OrderBy(step => step.Value, new FlowObjComparer()))
                {
                    if(action == ActionType.SkipTask && !skipped && currentStep.Key == processWorkerInstanceId && currentStep.Value.StepId == stepIdToAct)
                    {
                        skipped = true;
                        SkipStep(currentStep, ref executionException, comment);
                        // Skipped and interrupted steps are not executed afterwards.
                        continue;
                    }
                    else if (action == ActionType.InterruptTask && !skipped && currentStep.Key == processWorkerInstanceId && currentStep.Value.StepId == stepIdToAct)
                    {
                        skipped = true;
                        InterruptStep(currentStep, ref executionException, comment);
                        continue;
                    }
                    else
                    {
                        // A retried step is prepared here and then runs through ExecuteStep below.
                        if (action == ActionType.RetryTask && !skipped && currentStep.Key == processWorkerInstanceId && currentStep.Value.StepId == stepIdToAct)
                        {
                            skipped = true;
                            PrepareForRetryStep(currentStep, ref executionException, comment);
                        }
                    }

                    // Failures are recorded rather than thrown, so the rest of this pass still
                    // runs.
                    ExecuteStep(currentStep, ref executionException);

                }
                // Only the first pass counts as an auto retry; later passes log errors normally.
                RoutingContext.AutoRetrying = false;
                RoutingContext.ShouldSendSuspendedEmail = RoutingContext.SendSuspendedEmailEnabled;
            }
            while (GetSubsequentRoutingStepList()); //Saving the routing context, find the next step, if find it, execute the next subsequent steps, till no next steps be found.
            if (executionException != null)
            {
                // Only the last recorded failure is thrown, and only after the loop has ended.
                throw executionException;
            }
        }

        /// <summary>
        /// Step that can be skipped: UserTask, IntermediateThrowEvent, IntermediateCatchEvent, ServiceTask, Gateway
        /// </summary>
        private bool CheckIfStepCanBeSkipped(FlowObject step)
        {
            // Other step types match the action, but they are neither skipped nor executed.
            return step is UserTask || step is IntermediateThrowEvent || step is IntermediateCatchEvent || step is ServiceTask || step is Gateway; 
        }
        /// <summary>
        /// Step that can be interrupt: UserTask, IntermediateThrowEvent, IntermediateCatchEvent, ServiceTask, Gateway
        /// </summary>
        private bool CheckIfStepCanBeInterrupt(FlowObject step)
        {
            return step is UserTask || step is IntermediateThrowEvent || step is IntermediateCatchEvent || step is ServiceTask || step is Gateway;
        }
        private void SkipStep(KeyValuePair<int, FlowObject> currentStep, ref Exception executionException, string comment)
        {
            try
            {
                if (CheckIfStepCanBeSkipped(currentStep.Value))
                {
                    currentStep.Value.Skip(currentStep.Key, RoutingContext, comment);
                }
            }
            catch (Exception ex)
            {
                HandleExecutionException(ex, currentStep, ref executionException);
            }
            
        }
        private void InterruptStep(KeyValuePair<int, FlowObject> currentStep, ref Exception executionException, string comment)
        {
            try
            {
                if (CheckIfStepCanBeInterrupt(currentStep.Value))
                {
                    currentStep.Value.Interrupt(currentStep.Key, RoutingContext, comment);
                }
            }
            catch(Exception ex)
            {
                HandleExecutionException(ex, currentStep, ref executionException);
            }
        }
        /// <summary>
        /// Steps that can be retried: UserTask, IntermediateThrowEvent, IntermediateCatchEvent, ServiceTask, Gateway
        /// </summary>
        private bool CheckIfStepCanBeRetried(FlowObject step)
        {
            // A step of another type is still executed, just without the retry update.
            return step is UserTask || step is IntermediateThrowEvent || step is IntermediateCatchEvent || step is ServiceTask || step is Gateway;
        }
        private void PrepareForRetryStep(KeyValuePair<int, FlowObject> currentStep, ref Exception executionException, string comment)
        {
            try
            {
                if (CheckIfStepCanBeRetried(currentStep.Value))
                {
                    currentStep.Value.UpdateWorkerInstanceForRetry(currentStep.Key, comment, RoutingContext);
                }
            }
            catch (Exception ex)
            {
                HandleExecutionException(ex, currentStep, ref executionException);
            }
        }
        private void HandleExecutionException(Exception ex, KeyValuePair<int, FlowObject> currentStep, ref Exception executionException)
        {
            // Terminating the context makes GetSubsequentRoutingStepList return false, ending the
            // loop after this pass.
            RoutingContext.TerminateByException();

            cf_bp_worker_instances wi = null;
            // With an app context, the worker instance is taken from the context's cached list;
            // without one, a new context is created and it is loaded from the database.
            if (currentStep.Value._AppContext != null)
            {
                //current WI is by wiid
                wi = RoutingContext.RoutingProcessInstanceList[currentStep.Key];
            }
            else
            {
                //if the appcontext not set, then set it. 
                currentStep.Value._AppContext = new RoutingEngineAppContext(new LFFormsEntities());

                wi = cf_bp_worker_instances.GetProcessWorkerInstanceById(currentStep.Value._AppContext, currentStep.Key);
            }

            if (wi != null)
            {
                ex.SetInstanceId(wi.bp_instance_id);
                if (wi.cf_bp_main_instances != null && wi.cf_bp_main_instances.cf_bp_processes != null)
                {
                    // A null process bp_id is tagged as 0.
                    ex.SetBpId(wi.cf_bp_main_instances.cf_bp_processes.bp_id ?? 0);
                }
            }

            FormsLoggingService.Current.HandleError(currentStep.Value._AppContext, ex);
            executionException = ex;
            RoutingContext.IsTerminated = true;
            // Update the step info to complete
            currentStep.Value.UpdateEndStatus(wi, RoutingContext, "complete");
        }

        /// <summary>
        /// Checked if this step has already been processed by the previous routing thread, we can't make the appctx suspended always because the appctx dbstore is not sync back until function ExecuteSteps is done
        /// </summary>
        private bool StepHasBeenProcessedAlready()
        {
            // Only applies when the run names a start step; otherwise routing always proceeds.
            if (RoutingContext.StartWIStepId > 0)
            {
                // Check that there are valid steps in current list
                if(RoutingContext.CurrentRoutingStepList.Count == 0)
                {
                    // An empty list is logged but returns false, so the loop below runs no steps.
                    HandleTaskError(FormsErrorCode.E_LFRL_STEP_PROCESSED_ALREADY);
                }
                else
                {
                    foreach (var step in RoutingContext.CurrentRoutingStepList.OrderBy(step => step.Value, new FlowObjComparer()))
                    {
                        // Any current step other than the start step means a previous routing
                        // thread already moved past it.
                        if (step.Value.StepId != RoutingContext.StartWIStepId)
                        {
                            HandleTaskError(FormsErrorCode.E_LFRL_STEP_ALREADY_COMPLETED);

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void HandleTaskError(FormsErrorCode errorCode)
        {
            LFFormsException dbException = LFFormsExceptionFactory.Current.NewExceptionToLog(RoutingContext.MainProcessInstanceId, RoutingContext.BPId, errorCode);
            // A null AutoRetrying counts as not retrying and is logged as an error.
            if (RoutingContext.AutoRetrying ?? false)
            {
                FormsLoggingService.Current.HandleInfoError(RoutingEngineAppContext.Current, dbException);
            }
            else
            {
                FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, dbException);
            }
        }


        /// <summary>
        /// Searching for the subsequent steps, if can be found, and what's the routing context store into db and current execution is independently.
        /// </summary>
        /// <returns>If there has subsequent steps.</returns>
        private bool GetSubsequentRoutingStepList()
        {
            try
            {
                if (RoutingContext.IsTerminated)
                {
                    return false;
                }

                #region Transform RoutingContext From Smart Table to Normalized Table

                // The exception is tagged with the instance and process ids only where they are
                // not already set.
                try
                {
                    RoutingContext.GetAllSubsequentRoutingSteps();
                }
                catch (LFFormsException ex)
                {
                    //add the task id to exception from the routing context which is come from the routing thread
                    if (ex.GetInstanceId() == 0 && RoutingContext.MainProcessInstanceId != 0)
                    {
                        ex.SetInstanceId(RoutingContext.MainProcessInstanceId);
                    }

                    if (ex.GetBpId() == 0 && RoutingContext.BPId != 0)
                    {
                        ex.SetBpId(RoutingContext.BPId);
                    }
                    // A bare throw keeps the original stack trace.
                    throw;
                }

                // The context is saved on every pass, before checking whether more steps remain.
                SyncRoutingContext();

                #endregion

                return HasSubsequentSteps();
            }
            catch (Exception)
            {
                // Any failure here terminates the context before it is rethrown.
                RoutingContext.TerminateByException();
                throw;
            }
        }

        /// <summary>
        /// Sync current routing context.
        /// </summary>
        private void SyncRoutingContext()
        {
            RoutingContext.Update();
            RoutingContext.UpdateProcessInstanceAndStepCollection();
        }

        /// <summary>
        /// Has subsequent steps, if it has, go on loop, if it doesn't, stop loop.
        /// </summary>
        /// <returns>If there have subsequent steps  </returns>
        private bool HasSubsequentSteps() => RoutingContext.CurrentRoutingStepList.Count > 0;

        /// <summary>
        /// Sync current process instance immediately when a new process instance is initiated, because dataset sub-process initiation functions need to know the process instance id of the newly initiated process instance.
        /// </summary>
        private void SyncRoutingContextImmediately(int instanceId)
        {
            // Called as soon as an instance is created, because dataset subprocess initiation
            // needs the new instance id.
            RoutingContext.Update(instanceId);
        }

        /// <summary>
        /// The threshold is read from the options store on each call, not cached.
        /// </summary>
        private int GetMaxProcessLoopIterations()
        {
            using (IOptionRepository optionRepo = new OptionRepository(RoutingEngineAppContext.Current))
            {
                int maxCount = optionRepo.GetProcessLoopThreshold();
                return maxCount;
            }
        }

        /// <summary>
        /// Exceeded once the count reaches the threshold. Example: threshold 10 with count 10
        /// returns true. An unseen instance and step pair returns false.
        /// </summary>
        private bool checkIfLoopStepCountIsExceeded(int instanceId, int stepId)
        {
            Dictionary<int, Dictionary<int, int>> stepOccurCount = RoutingContext.stepOccurCount;
            if (stepOccurCount.ContainsKey(instanceId) &&
                stepOccurCount[instanceId].ContainsKey(stepId))
            {
                int count = stepOccurCount[instanceId][stepId];
                if (count >= GetMaxProcessLoopIterations())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the per-instance map on first use; the first occurrence of a step records 1.
        /// </summary>
        private void incrementLoopStepCountByOne(int instanceId, int stepId)
        {
            Dictionary<int, Dictionary<int, int>> stepOccurCount = RoutingContext.stepOccurCount;
            if (!stepOccurCount.ContainsKey(instanceId))
            {
                stepOccurCount[instanceId] = new Dictionary<int, int>();
            }
            if (stepOccurCount.ContainsKey(instanceId) &&
                stepOccurCount[instanceId].ContainsKey(stepId))
            {
                stepOccurCount[instanceId][stepId] += 1;
            }
            else
            {
                stepOccurCount[instanceId][stepId] = 1;
            }
        }
    }
}
