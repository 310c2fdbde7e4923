/*
 * Holds the state of one routing run: the business process and main process instance being routed,
 * the worker instances keyed by instance id, the current flow object for each of those instances,
 * cached XML data documents and per-instance step counters. The constructors either resume from an
 * existing worker instance or create a new main instance and worker instance, then load the
 * current step of each listed instance. During routing, GetAllSubsequentRoutingSteps hands this
 * context to each current flow object so it can work out the next steps. Instances gathered in
 * NewInstanceList are saved by Update() and then merged in by
 * UpdateProcessInstanceAndStepCollection. Many properties keep no value of their own and read or
 * write RoutingEngineAppContext.Current or EmailApproval.Current. Two static concurrent
 * dictionaries are shared by every RoutingContext in the process.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using QuaraZo.EntityModels;
using QuaraZo.DataObjects;
using FormsResource.Properties;
using WebCommonCtrls.XML_Extensions;
using System.Collections.Concurrent;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils;

namespace QuaraZo.Routing
{
    internal class RoutingContext : IRoutingContext
    {
        #region properties
        // general properties
        public int BPId { get; set; }
        public string BPName { get; set; }
        public int ProcessId { get; set; }
        public PaymentParams paymentParams { get; set; }
        public RoutingContinuationEvent ContinuationEvent { get; set; }
        public int MainProcessInstanceId { get; set; }
        public SubmissionDataSet InputData { get; set; }
        public int LastSubmissionId { get; set; }
        public int? Initiator_uid { get; set; }
        public DateTime StartDate { get; set; }
        public string CustomizedTitle { get; set; }
        public bool? AutoRetrying { get; set; }
        public Exception LastException { get; set; }
        public int StartWIStepId { get; set; }
        /// <summary>
        /// Set only by the resuming constructor, to the worker instance id exactly as the caller
        /// passed it, before a skip or interrupt can swap in a new worker instance; otherwise it
        /// stays 0.
        /// </summary>
        public int InitialWI { get; set; }
        public bool SendSuspendedEmailEnabled { get; set; }
        public bool ShouldSendSuspendedEmail { get; set; }
        public string SuspendNotificationStr { get; set; }
        /// <summary>
        /// Has no backing field: both get and set go straight to RoutingEngineAppContext.Current,
        /// so the flag is shared with anything else that uses the current app context.
        /// </summary>
        public bool IsSubmissionDataStored { get { return RoutingEngineAppContext.Current.IsSubmissionDataStored; } set { RoutingEngineAppContext.Current.IsSubmissionDataStored = value; } }
        public bool AssignmentSuccess { get; set; }

        // process instance lists
        public Dictionary<int, cf_bp_worker_instances> RoutingProcessInstanceList { get; set; }
        /// <summary>
        /// Collects worker instances created while routing. AddNewInstances saves the ones marked
        /// AttachToPersistentLayer. UpdateProcessInstanceAndStepCollection then moves all of them
        /// into RoutingProcessInstanceList and starts a fresh list.
        /// </summary>
        public List<cf_bp_worker_instances> NewInstanceList { get; set; }

        // routing step list
        public Dictionary<int, FlowObject> CurrentRoutingStepList { get; set; }

        // helper variables
        public bool WriteBackToDb { get; set; }
        /// <summary>
        /// Refreshed from the database on each write in UpdateInstanceDataToDb, and forced to true
        /// by TerminateByException.
        /// </summary>
        public bool IsTerminated { get; set; }

        // XML document list
        public Dictionary<int, XmlDocument> XmlDocumentList { get; set; }
        public Dictionary<int, XmlDocument> XmlDocumentListForMainInstances { get; set; }

        // Concurrent Collection excepitons handling
        public static ConcurrentDictionary<Tuple<int, int>, int> _ConcurrentInstanceIds { get; set; }
        /// <summary>
        /// Static map from a main instance id to a lock object. All contexts working on the same
        /// main instance get the same object to lock on.
        /// </summary>
        public static ConcurrentDictionary<int, object> _mainInstanceIdToErrorEventLock { get; set; }
        public bool TryAddInstStepIdToConcurrentCollection(Tuple<int, int> instStepId, int mainInstanceId)
        {
            // TryAdd returns false when an equal tuple is already present, so only the first
            // caller registers a pair. For example, adding (5, 12) twice returns true and then
            // false, because Tuple compares by value.
            return _ConcurrentInstanceIds.TryAdd(instStepId, mainInstanceId);
        }

        public void TryGetLockForMainInstance(int mainInstanceId, out object lck)
        {
            // GetOrAdd returns the stored object when the key already exists, so concurrent
            // callers for one main instance end up with one shared lock. The new object passed in
            // is discarded in that case.
            lck = _mainInstanceIdToErrorEventLock.GetOrAdd(mainInstanceId, new object());
        }

        public void TryRemoveLockForMainInstance(int mainInstanceId)
        {
            object lck = null;
            // Once the entry is removed, the next TryGetLockForMainInstance call for that id
            // creates and stores a different lock object.
            _mainInstanceIdToErrorEventLock.TryRemove(mainInstanceId, out lck);
        }

        public void TryRemoveInstStepIdFromConcurrentCollection(int mainInstanceId)
        {
            // ToArray takes a snapshot, so entries can be removed while looping. The loop scans
            // the pairs of all main instances, not only the one being cleared.
            var instStepIdToRemove = _ConcurrentInstanceIds.ToArray();
            foreach (var item in instStepIdToRemove)
            {
                if (item.Value == mainInstanceId)
                {
                    int val;
                    // TryRemove simply returns false if another thread has already removed the
                    // key, so the loop goes on.
                    _ConcurrentInstanceIds.TryRemove(item.Key, out val);
                }
            }
        }

        // app context parameters
        public string FormsHost
        {
            get
            {
                // These app-context properties are read at call time, so they reflect whatever
                // RoutingEngineAppContext.Current holds at the moment of access, not at
                // construction.
                return RoutingEngineAppContext.Current.FormsHost;
            }
        }

        public int CurrentLogonFormUser
        {
            get
            {
                return RoutingEngineAppContext.Current.CurrentLogonFormUser;
            }
        }

        public ExternalSubmitter ExternalSubmitter
        {
            get
            {
                return RoutingEngineAppContext.Current.ExternalSubmitter;
            }
        }

        public bool IsSyncTrigger
        {
            get
            {
                return RoutingEngineAppContext.Current.IsSyncTrigger;
            }
        }

        public bool ReturnValueForManualTrigger
        {
            get
            {
                return RoutingEngineAppContext.Current.ReturnValueForManualTrigger;
            }
            set
            {
                // Writes pass through to the app context, so the value outlives this
                // RoutingContext object.
                RoutingEngineAppContext.Current.ReturnValueForManualTrigger = value;
            }
        }

        public RoutingResponseParameters RoutingResponse
        {
            get
            {
                return RoutingEngineAppContext.Current.RoutingResponse;
            }
            set
            {
                RoutingEngineAppContext.Current.RoutingResponse = value;
            }
        }

        // Email Approval Settings
        public string EmailAddressForEmailApproval
        {
            get
            {
                return EmailApproval.Current.EmailAddressForEmailApproval;
            }
        }

        public string EmailAddressForEmailApprovalNotification
        {
            get
            {
                // Falls back to the approval address when the notification address is null or
                // empty. For example, a notification setting of "" with an approval address set
                // returns the approval address.
                if (!string.IsNullOrEmpty(EmailApproval.Current.EmailAddressForEmailApprovalNotification))
                    return EmailApproval.Current.EmailAddressForEmailApprovalNotification;
                else
                    return EmailAddressForEmailApproval;
            }
        }

        public bool EmailApprovalEnabled
        {
            get
            {
                return EmailApproval.Current.EmailApprovalEnabled;
            }
        }

        /// <summary>
        /// The outer key is a worker instance id. In this class the inner dictionary is only ever
        /// copied or removed as a whole, by CarryOverCacheForNewWorkerInstance and
        /// DeleteSourceInstance.
        /// </summary>
        public Dictionary<int, Dictionary<int, int>> stepOccurCount { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public RoutingContext()
        {
            // RoutingProcessInstanceList and CurrentRoutingStepList stay null here. They are
            // filled only through InitializeRoutingContext or by callers.
            NewInstanceList = new List<cf_bp_worker_instances>();
            XmlDocumentList = new Dictionary<int, XmlDocument>();
            XmlDocumentListForMainInstances = new Dictionary<int, XmlDocument>();
            // The static dictionaries are created lazily, only when still null, so later contexts
            // reuse the ones already made.
            if (_ConcurrentInstanceIds == null)
                _ConcurrentInstanceIds = new ConcurrentDictionary<Tuple<int, int>, int>();
            if (_mainInstanceIdToErrorEventLock == null)
                _mainInstanceIdToErrorEventLock = new ConcurrentDictionary<int, object>();
            stepOccurCount = new Dictionary<int, Dictionary<int, int>>();

        }

        /// <summary>
        /// Constructor. It is used to initialize routing context object when a user starts or resumes a process.
        /// </summary>
        /// <param name="procCurrentStepId">the step ID where the routing should start</param>
        /// <param name="procWorkerInstId">the worker instance ID where the routing should start</param>
        /// <param name="processId">Process ID</param>
        /// <param name="boundaryEventStepId">the boundary event step ID</param>
        /// <param name="inputData">submission data</param>
        /// <param name="mainProcInstId">Main Process Instance ID</param>
        /// <param name="refMainProcInstId">Reference Main Process Instance ID</param>
        public RoutingContext(int procCurrentStepId, int procWorkerInstId, int processId, int boundaryEventStepId, SubmissionDataSet inputData, int mainProcInstId, int refMainProcInstId, PaymentParams paymentParams = null)
            : this()
        {
            // No action argument is passed, so it defaults to ActionType.None and the skip or
            // interrupt branch is never taken. When procWorkerInstId is 0 a new main instance is
            // started that refers to refMainProcInstId.
            InitializeRoutingContext(procCurrentStepId, ref procWorkerInstId, processId, boundaryEventStepId, inputData, mainProcInstId, refMainProcInstId, paymentParams);
        }

        /// <summary>
        /// Constructor. It is used to initialize routing context object when a user starts or resumes a process.
        /// </summary>
        /// <param name="procCurrentStepId">the step ID where the routing should start</param>
        /// <param name="procWorkerInstId">the worker instance ID where the routing should start</param>
        /// <param name="boundaryEventStepId">the boundary event step ID</param>
        /// <param name="inputData">submission data</param>
        /// <param name="mainProcInstId">Main Process Instance ID</param>
        public RoutingContext(int procCurrentStepId, ref int procWorkerInstId, int boundaryEventStepId, SubmissionDataSet inputData, int mainProcInstId, bool autoRetrying, PaymentParams paymentParams = null, ActionType action = ActionType.None
            )
            : this()
        {
            stepOccurCount = new Dictionary<int, Dictionary<int, int>>();
            // get process instance with worker instance id = procWorkerInstId  
            InitialWI = procWorkerInstId;
            // This constructor only resumes existing work, so a zero worker instance id is
            // rejected before any database lookup.
            if (procWorkerInstId == 0)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_WORKER_INSTANCE_ID_NOT_SPECIFIED);
            }

            cf_bp_main_instances mainProcessInstance = null;
            // With no main instance id given, the main instance is found from the worker instance.
            // Otherwise it is looked up directly. Each lookup raises its own error when nothing is
            // found.
            if (mainProcInstId == 0)
            {
                mainProcessInstance = cf_bp_main_instances.GetMainProcessInstanceByProcessWorkerInstanceId(RoutingEngineAppContext.Current, procWorkerInstId);
                if (mainProcessInstance == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_NO_MAIN_INSTANCE_FOUND_BY_WORKER_INSTANCE, procWorkerInstId);
                }
            }
            else
            {
                mainProcessInstance = cf_bp_main_instances.GetMainProcessInstanceByProcessMainInstanceId(RoutingEngineAppContext.Current, mainProcInstId);
                if (mainProcessInstance == null)
                {
                    throw new Exception(String.Format(Resources.ERR_NO_MAIN_INSTANCE_FOUND_BY_MAIN_INSTANCE_ID, mainProcInstId));
                }
            }

            this.AutoRetrying = autoRetrying;
            this.Initiator_uid = mainProcessInstance.cf_user_snapshot.user_id;
            // start_date.Value throws if the stored date is null. SpecifyKind only labels the
            // value as UTC and does not shift it.
            this.StartDate = DateTime.SpecifyKind(mainProcessInstance.start_date.Value, DateTimeKind.Utc);
            var processId = mainProcessInstance.process_id;
            // The existing main instance id goes into the mainProcInstId slot and
            // refMainProcInstId is 0. Since procWorkerInstId is non-zero here,
            // InitializeRoutingContext takes the resume path and never reads the reference id.
            var refMainProcInstId = mainProcessInstance.bp_instance_id;
            InitializeRoutingContext(procCurrentStepId, ref procWorkerInstId, processId, boundaryEventStepId, inputData, refMainProcInstId, 0, paymentParams, action);
        }
        #endregion

        /// <summary>
        /// Shared by both constructors. It checks the process, sets up either the resumed or the
        /// new instance list, loads the current steps, picks the start step and sets the
        /// suspended-email flags. A process that is missing, deleted or archived, or has no active
        /// version, ends in an exception.
        /// </summary>
        private void InitializeRoutingContext(int procCurrentStepId, ref int procWorkerInstId, int processId, int boundaryEventStepId, SubmissionDataSet inputData, int mainProcInstId, int refMainProcInstId, PaymentParams paymentParams = null, ActionType action = ActionType.None
            )
        {
            // set buffered variable
            stepOccurCount = new Dictionary<int, Dictionary<int, int>>();
            this.paymentParams = paymentParams;
            // initialize basic parameters
            this.ProcessId = processId;
            this.InputData = inputData;

            // check if process exists and if it is archived or to be deleted
            var currentBP = cf_business_processes.GetBusinessProcessByProcessId(RoutingEngineAppContext.Current, this.ProcessId, bp => bp.is_deleted != 1 && bp.is_archived == 0);
            if (currentBP != null)
            {
                this.BPId = currentBP.bp_id;
                this.BPName = currentBP.name;
                // The active version is the first related process row with both is_global and
                // is_activated equal to 1. Its customized_title is later used as the title
                // template for new instances.
                var activeVersion = currentBP.cf_bp_processes.FirstOrDefault(p => p.is_global == 1 && p.is_activated == 1);
                if (activeVersion == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_PROCESS_IS_NOT_ACIVATED);
                }
                this.CustomizedTitle = activeVersion.customized_title;

                // A non-zero worker id resumes an existing instance. Zero starts a new main
                // instance through InitializeProcessInstance, which sets MainProcessInstanceId
                // itself.
                if (procWorkerInstId != 0)
                {
                    // setup main process instance
                    this.MainProcessInstanceId = mainProcInstId;

                    // validate input data or perform activity
                    ValidateSubmissionUser(inputData);
                    // get process instance with worker instance id = procWorkerInstId                    
                    GetProcessInstanceById(procWorkerInstId, boundaryEventStepId);

                    if (action == ActionType.Skip || action == ActionType.Interrupt)
                    {
                        // On success procWorkerInstId is replaced by reference with the id of the
                        // newly created worker instance.
                        CreateNewWorkerInstanceForGatewaySkipOrInterrupt(ref procWorkerInstId);
                    }
                }
                else
                {
                    // get or create main process instance
                    InitializeProcessInstance(refMainProcInstId);
                }

                // initialize the current routing step collection
                CurrentRoutingStepList = new Dictionary<int, FlowObject>();
                // Set all sub-processes steps
                GetAllCurrentRoutingSteps(action == ActionType.Skip || action == ActionType.Interrupt);

                // If the caller gave step 0 and at least one current step was loaded, the start
                // step is the one FlowObjComparer ranks first. Otherwise the caller's value is
                // kept, which can still be 0 when no steps were loaded.
                StartWIStepId = CurrentRoutingStepList.Count > 0 && procCurrentStepId == 0 ? CurrentRoutingStepList.OrderBy(step => step.Value, new FlowObjComparer()).First().Value.StepId : procCurrentStepId;

                // Set suspended email flag
                if (currentBP.is_suspend_notification_enabled != 0)
                {
                    SendSuspendedEmailEnabled = true;
                    SuspendNotificationStr = currentBP.suspend_email_template;
                }

                // Only a real logged-on user turns on ShouldSendSuspendedEmail. For SYSTEM or
                // ANONYMOUS it keeps its default of false even when the process enables the
                // feature.
                if (RoutingEngineAppContext.Current.CurrentLogonFormUser != BuiltInUsers.SYSTEM && RoutingEngineAppContext.Current.CurrentLogonFormUser != BuiltInUsers.ANONYMOUS)
                {
                    ShouldSendSuspendedEmail = SendSuspendedEmailEnabled;
                }
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_BUSINESS_PROCESS_NOT_FOUND, ProcessId);
            }
        }

        /// <summary>
        /// Create a collection of routing process instance which contains a single instance
        /// </summary>
        /// <param name="procWorkerInstId">assigned worker instance ID</param>
        /// <param name="boundaryEventStepId">boundary event step ID</param>
        private void GetProcessInstanceById(int procWorkerInstId, int boundaryEventStepId)
        {
            // Create instance list to be populated with process instances
            this.RoutingProcessInstanceList = new Dictionary<int, cf_bp_worker_instances>();

            // attempt to retrieve worker instance by instance ID
            cf_bp_worker_instances procInst = cf_bp_worker_instances.GetProcessWorkerInstanceById(RoutingEngineAppContext.Current, procWorkerInstId);

            // With no boundary event, the fetched instance is stored under the requested id. With
            // a boundary event, a SubProcess shell instance is created at the boundary step
            // instead. It points back to the fetched instance as its previous instance and keeps
            // the same parent.
            if (boundaryEventStepId == 0)
                this.RoutingProcessInstanceList.Add(procWorkerInstId, procInst);
            else
            {
                // Create a shell worker instance 
                cf_bp_worker_instances shellInstance = new cf_bp_worker_instances()
                {
                    instance_type = (int)InstanceType.SubProcess,
                    current_process_id = procInst.current_process_id,
                    current_step_id = boundaryEventStepId,
                    bp_instance_id = this.MainProcessInstanceId,
                    cf_bp_worker_instances_prev = procInst,
                    cf_bp_worker_instances_parent = procInst.cf_bp_worker_instances_parent,
                    parent_instance_id = procInst.parent_instance_id,
                    status = RoutingInstanceStatus.Active
                };

                shellInstance.Add(RoutingEngineAppContext.Current);
                // The commit happens before shellInstance.instance_id is read, and that id becomes
                // the list key.
                RoutingEngineAppContext.Current.Commit();

                // Populate the shell instance for Collection
                this.RoutingProcessInstanceList.Add(shellInstance.instance_id, shellInstance);
            }
        }

        /// <summary>
        /// Setup a worker instance to start a new process
        /// </summary>
        /// <param name="refMainProcInstId">reference main process instance id</param>
        private void InitializeProcessInstance(int refMainProcInstId)
        {
            // The order is snapshot, main instance, worker instance, commit, title, commit. The
            // title step needs both records already saved, as the comment below notes.
            cf_user_snapshot userSnapshot = GetUserSnapshot();

            // create a new main process instance
            cf_bp_main_instances newMainProcessInstance = CreateNewMainProcessInstance(refMainProcInstId, userSnapshot);
            this.Initiator_uid = newMainProcessInstance.cf_user_snapshot.user_id;
            // Same UTC labelling as in the resuming constructor, this time taken from the newly
            // created main instance.
            this.StartDate = DateTime.SpecifyKind(newMainProcessInstance.start_date.Value, DateTimeKind.Utc);

            // create new worker instance
            cf_bp_worker_instances newWorkerInstance = CreateNewWorkerInstance(newMainProcessInstance);

            // must commit changes because UpdateNewInstanceTitle() requires worker and main instance record creation and creates new workerAPI instances of RoutingContext
            RoutingEngineAppContext.Current.Commit();

            // update process instance's title
            MainProcessInstanceId = newMainProcessInstance.bp_instance_id;
            UpdateNewInstanceTitle(newMainProcessInstance, newWorkerInstance);
            RoutingEngineAppContext.Current.Commit();

            // Only for in memory usage, so we simply add the work instance to the DB list rather than query from DB
            if (newWorkerInstance.instance_id != 0)
            {
                this.RoutingProcessInstanceList = new Dictionary<int, cf_bp_worker_instances>();
                this.RoutingProcessInstanceList[newWorkerInstance.instance_id] = newWorkerInstance;
            }
            else
            {
                throw new Exception();
            }
        }

        private void ValidateSubmissionUser(SubmissionDataSet inputData)
        {
            // A missing inputData or HeaderData yields null and skips the check. Ids of 0 or below
            // are skipped too, so only a positive user id has to exist in the database.
            int? submissionUserId = inputData?.HeaderData?.UserId;
            if (submissionUserId.HasValue && submissionUserId > 0)
            {
                var user = cf_users.GetSingleUserById(RoutingEngineAppContext.Current, submissionUserId.Value);
                if (user == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(MainProcessInstanceId, BPId, FormsErrorCode.E_SUBMISSION_USER_ID_DOES_NOT_EXIST, submissionUserId.Value);
                }
            }
        }

        private cf_user_snapshot GetUserSnapshot()
        {
            cf_user_snapshot currentSnapshot = null;
            int currentLogonFormUser = RoutingEngineAppContext.Current.CurrentLogonFormUser;
            var currentExternalSignInUser = RoutingEngineAppContext.Current.ExternalSubmitter;
            // An anonymous session with an external submitter gets a new snapshot built from the
            // submitter's details, saved and committed at once. FullName fills both displayname
            // and username.
            if (currentLogonFormUser == BuiltInUsers.ANONYMOUS && currentExternalSignInUser != null)
            {
                currentSnapshot = new cf_user_snapshot()
                {
                    sid = currentExternalSignInUser.SID,
                    displayname = currentExternalSignInUser.FullName,
                    username = currentExternalSignInUser.FullName,
                    email = currentExternalSignInUser.Email
                };
                currentSnapshot.Add(RoutingEngineAppContext.Current);
                RoutingEngineAppContext.Current.Commit();
            }
            else
            {
                // get the current user from database, and thus get latest snapshot of the user
                var currentUser = cf_users.GetSingleUserById(RoutingEngineAppContext.Current, currentLogonFormUser);
                // Every other case, including SYSTEM, needs a real user row. A missing row throws
                // E_SUBMISSION_USER_ID_DOES_NOT_EXIST with the logged-on user id.
                if (currentUser == null)
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(BPId, FormsErrorCode.E_SUBMISSION_USER_ID_DOES_NOT_EXIST, currentLogonFormUser);
                }
                currentSnapshot = currentUser.GetLatestSnapshot();
            }
            return currentSnapshot;
        }

        private cf_bp_main_instances CreateNewMainProcessInstance(int refMainProcInstId, cf_user_snapshot userSnapshot)
        {
            // The title starts empty and is filled in later by UpdateNewInstanceTitle. The
            // initiator is taken from the snapshot's sid.
            cf_bp_main_instances newMainProcessInstance = new cf_bp_main_instances()
            {
                ref_bp_instance_id = refMainProcInstId,
                process_id = ProcessId,
                cf_user_snapshot = userSnapshot,
                initiator = userSnapshot.sid,
                status = (int)MainInstanceStatus.Active,
                title = "",
                bp_name = BPName,
            };
            newMainProcessInstance.Create(RoutingEngineAppContext.Current);
            // The counter goes up once for each new main process instance created here.
            PerformanceCounterService.Current.Increment(FormsPerformanceCounterType.WorkflowsStartedQueue);
            return newMainProcessInstance;
        }

        private cf_bp_worker_instances CreateNewWorkerInstance(cf_bp_main_instances newMainProcessInstance)
        {
            // The worker instance is linked to the new main instance through the navigation
            // property, so it shares that instance's lifetime.
            cf_bp_worker_instances newWorkerInstance = new cf_bp_worker_instances()
            {
                instance_type = (int)InstanceType.MainProcess,
                status = RoutingInstanceStatus.Active, // this must be set because process's begining step has no previous steps
                cf_bp_main_instances = newMainProcessInstance,
            };
            newWorkerInstance.Add(RoutingEngineAppContext.Current);
            newWorkerInstance.Create(RoutingEngineAppContext.Current, ProcessId);
            return newWorkerInstance;
        }

        internal void CreateNewWorkerInstanceForGatewaySkipOrInterrupt(ref int procWorkerInstId)
        {
            // The indexer throws KeyNotFoundException when the id is not a key in the list.
            cf_bp_worker_instances sourceProcInst = RoutingProcessInstanceList[procWorkerInstId];
            // Acts only when the source instance is PresetCompleted. It then copies type, main
            // instance, step, reference, parent and previous instance into a new Active instance.
            // For any other status nothing changes, including the caller's id.
            if (sourceProcInst != null && sourceProcInst.status == RoutingInstanceStatus.PresetCompleted)
            {
                cf_bp_worker_instances destinationProcInst = new cf_bp_worker_instances()
                {
                    instance_type = sourceProcInst.instance_type,
                    status = RoutingInstanceStatus.Active,
                    cf_bp_main_instances = sourceProcInst.cf_bp_main_instances,
                    cf_bp_steps = sourceProcInst.cf_bp_steps,
                    ref_instance_id = sourceProcInst.ref_instance_id,
                    parent_instance_id = sourceProcInst.parent_instance_id,
                    cf_bp_worker_instances_prev = sourceProcInst.cf_bp_worker_instances_prev,
                };
                destinationProcInst.Add(RoutingEngineAppContext.Current);
                // The commit gives the new instance its id before it is used as the list key and
                // handed back through procWorkerInstId.
                RoutingEngineAppContext.Current.Commit();
                RoutingProcessInstanceList.Remove(procWorkerInstId);
                RoutingProcessInstanceList.Add(destinationProcInst.instance_id, destinationProcInst);
                procWorkerInstId = destinationProcInst.instance_id;
            }
        }
        private void UpdateNewInstanceTitle(cf_bp_main_instances newMainProcessInstance, cf_bp_worker_instances newWorkerInstance)
        {
            // The data document is built for the new instance's main instance id, starting user
            // snapshot and start date. It is the input for resolving title tokens.
            var xmlData = new VariableXMLGenerator(RoutingEngineAppContext.Current).GetLatestDataBySubmission(newWorkerInstance.bp_instance_id, 0, -1, newMainProcessInstance.cf_user_snapshot, newMainProcessInstance.start_date).ToXmlDocument();

            // get title
            string submissionTitle = string.Empty;
            // Without a linked process row the title stays the empty string. The last argument to
            // UpdateDynamicInstanceTitle tells it whether the customized title template was empty.
            if (newMainProcessInstance.cf_bp_processes != null)
            {
                submissionTitle = AttributeToken.Current.ParseTokensDecoded(xmlData, CustomizedTitle, null, true, newMainProcessInstance.cf_bp_processes.tz_setting, convertDateTimeToLocalTimezone: true, ignoreOptions: true);
            }

            // update dynamic instance title
            newMainProcessInstance.UpdateDynamicInstanceTitle(xmlData, submissionTitle, string.IsNullOrEmpty(CustomizedTitle));

        }
        /// <summary>
        /// Loop through all process instances to get all current routing steps
        /// </summary>
        private void GetAllCurrentRoutingSteps(bool skipOrInterruptCurrentStep = false)
        {
            //// for each worker instance                
            foreach (var keyValue in this.RoutingProcessInstanceList)
            {
                // Every listed instance gets the same skip or interrupt flag.
                GetSingleCurrentRoutingStep(keyValue.Key, keyValue.Value, skipOrInterruptCurrentStep);
            }
        }

        public void GetSingleCurrentRoutingStep(int instanceId, cf_bp_worker_instances processInstance, bool skipOrInterruptCurrentStep = false)
        {
            // Instances in any other status add no step, and the list stays unchanged for them.
            if (
                processInstance.status == RoutingInstanceStatus.Active
                || processInstance.status == RoutingInstanceStatus.ApprovalPending
                || processInstance.status == RoutingInstanceStatus.AutoRetry
                || processInstance.status == RoutingInstanceStatus.ErrorWithEvent
                || processInstance.status == RoutingInstanceStatus.CanceledWithEvent)
            {
                cf_bp_steps cf_bp_step = processInstance.cf_bp_steps;
                if (cf_bp_step == null)
                {
                    // Falls back to GetSteps when the navigation property is not loaded. If both
                    // give null, the exception below names the instance.
                    cf_bp_step = processInstance.GetSteps(RoutingEngineAppContext.Current);
                }
                if (cf_bp_step == null)
                {
                    throw new Exception(String.Format(Resources.ERR_NO_STEP_FOUND_BY_WORKER_INSTANCE, processInstance.instance_id));
                }
                RoutingStep routingStep = new RoutingStep(RoutingEngineAppContext.Current);
                routingStep.GetDataFromDb(cf_bp_step);

                // Replacing an existing entry: if the new flow object is a joining gateway, its
                // PreviousStepId becomes the step being replaced. For example, instance 7 on step
                // 40 that moves to a join gets PreviousStepId 40.
                if (this.CurrentRoutingStepList.ContainsKey(instanceId))
                {
                    if (routingStep.FlowObject is FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow && ((FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow)routingStep.FlowObject).GatewayDirection == GatewayDirection.Joining)
                    {
                        ((FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow)routingStep.FlowObject).PreviousStepId = this.CurrentRoutingStepList[instanceId].StepId;
                    }

                    CurrentRoutingStepList[instanceId] = routingStep.FlowObject;
                }
                else
                {
                    // A new entry that is a joining gateway takes its previous step from the
                    // current_step_id of the instance named by ref_instance_id. A missing
                    // reference is allowed only during skip or interrupt, and then PreviousStepId
                    // keeps its loaded value.
                    if (routingStep.FlowObject is FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow && ((FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow)routingStep.FlowObject).GatewayDirection == GatewayDirection.Joining)
                    {
                        int refInstanceId = processInstance.ref_instance_id ?? 0;
                        if (refInstanceId == 0)
                        {
                            if (skipOrInterruptCurrentStep)
                            {
                                // no need to throw an exception, 1-in-n to 1-out-n cases need to be handled during skip or interrupt actiontype.
                            }
                            else
                            {
                                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_REFINSTANCEID_NOT_FOUND_FOR_GATEWAY_JOIN);
                            }
                        }
                        else
                        {
                            // The reference instance comes from the cache lookup, and a null
                            // result throws E_NO_REF_INSTANCE_FOUND.
                            cf_bp_worker_instances refInstance = cf_bp_worker_instances.GetProcessWorkerInstanceByIdFromCache(RoutingEngineAppContext.Current, refInstanceId);
                            if (refInstance == null)
                            {
                                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.E_NO_REF_INSTANCE_FOUND);
                            }

                            ((FormsModel.RoutingModels.FlowObjects.IMergeSupportingFlow)routingStep.FlowObject).PreviousStepId = refInstance.current_step_id;
                        }
                    }

                    this.CurrentRoutingStepList.Add(instanceId, routingStep.FlowObject);
                }
            }
        }

        /// <summary>
        /// Update next step and status values in all routing process instances
        /// </summary>
        public void GetAllSubsequentRoutingSteps()
        {
            // Loops over a copy, so a flow object that receives this context can add or remove
            // instances without breaking the enumeration.
            foreach (var keyValue in this.RoutingProcessInstanceList.ToList())
            {
                // When allowed, a missing current step is loaded from the instance's step record.
                // Unlike GetSingleCurrentRoutingStep, there is no GetSteps fallback. The step then
                // works out its next steps against this context.
                if (keyValue.Value.AllowedToGetSubsequentStep)
                {
                    FlowObject currentStep = null;
                    if (this.CurrentRoutingStepList.ContainsKey(keyValue.Key))
                    {
                        currentStep = this.CurrentRoutingStepList[keyValue.Key];
                    }
                    else
                    {
                        cf_bp_steps cf_bp_step = keyValue.Value.cf_bp_steps;
                        if (cf_bp_step == null)
                        {
                            throw new Exception(String.Format(Resources.ERR_NO_STEP_FOUND_BY_WORKER_INSTANCE, keyValue.Value.instance_id));
                        }

                        RoutingStep routingStep = new RoutingStep(RoutingEngineAppContext.Current);
                        routingStep.GetDataFromDb(cf_bp_step);
                        currentStep = routingStep.FlowObject;
                        this.CurrentRoutingStepList.Add(keyValue.Key, currentStep);
                    }

                    currentStep.GetAllSubsequentSteps(keyValue.Key, this);
                }
                else if(!keyValue.Value.ExecuteCurrentStep)
                {
                    this.CurrentRoutingStepList.Remove(keyValue.Key);
                }
                // Both flags are cleared for every instance, so they must be set again before each
                // call.
                keyValue.Value.AllowedToGetSubsequentStep = false;
                keyValue.Value.ExecuteCurrentStep = false;
            }
        }

        /// <summary>
        /// The copy constructor makes the destination's counters independent of the source. A
        /// source with no entry gives the destination an empty dictionary, overwriting any entry it
        /// had.
        /// </summary>
        private void carryOverWorkerInstanceStepCache(int sourceInstanceId, int destinationInstanceId)
        {
            // if step occurance cache already has source instance; otherwise no cache is necessary.
            this.stepOccurCount[destinationInstanceId] = this.stepOccurCount.ContainsKey(sourceInstanceId)
                                                        ? new Dictionary<int, int>(this.stepOccurCount[sourceInstanceId])
                                                        : new Dictionary<int, int>();
        }

        public void CarryOverCacheForNewWorkerInstance(int? sourceInstanceId, int destinationInstanceId)
        {
            // A null source adds nothing, so the destination gets no entry at all.
            if (sourceInstanceId.HasValue)
            {
                carryOverWorkerInstanceStepCache(sourceInstanceId.Value, destinationInstanceId);
            }
        }

        public void DeleteSourceInstance(int? sourceInstanceId)
        {
            if (sourceInstanceId.HasValue)
            {
                // Removing a missing key is a no-op.
                this.stepOccurCount.Remove(sourceInstanceId.Value);
            }
        }

        public void Update()
        {
            // Cleanup runs before insertion, as the summary below requires, and a single commit
            // saves both.
            this.CleanUpInstances();
            this.AddNewInstances();
            RoutingEngineAppContext.Current.Commit();
        }

        /// <summary>
        /// Delete routing process instances that are in the "To be deleted" status
        /// This must be called before AddNewInstances(). Otherwise, cf_bp_worker_instances_next.instance_id will be set to NULL.
        /// When FK cf_bp_worker_instances -> cf_bp_worker_instances_next is ON DELETE No Action, we don't need to set ref to null.
        /// </summary>
        private void CleanUpInstances()
        {
            // Iterates a copy so entries can be removed from the live dictionary inside the loop.
            Dictionary<int, cf_bp_worker_instances> tmpWorkInstDictionary = new Dictionary<int, cf_bp_worker_instances>(this.RoutingProcessInstanceList);
            foreach (var item in tmpWorkInstDictionary)
            {
                if (item.Value.ToBeDeleted)
                {
                    this.RoutingProcessInstanceList.Remove(item.Key);
                    this.CurrentRoutingStepList.Remove(item.Key);

                    var instanceMain = cf_bp_main_instances.GetMainProcessInstanceByProcessWorkerInstanceId(RoutingEngineAppContext.Current, item.Key);
                    // Shared static entries for the main instance are released only when it is in
                    // Error, Completed, Suspended or Terminated status. Otherwise other routing
                    // work on that main instance keeps its pairs and lock.
                    if (instanceMain.status == (int)MainInstanceStatus.Error ||
                        instanceMain.status == (int)MainInstanceStatus.Completed ||
                        instanceMain.status == (int)MainInstanceStatus.Suspended ||
                        instanceMain.status == (int)MainInstanceStatus.Terminated)
                    {
                        TryRemoveInstStepIdFromConcurrentCollection(instanceMain.bp_instance_id);
                        TryRemoveLockForMainInstance(instanceMain.bp_instance_id);
                    }
                }
            }
        }

        /// <summary>
        /// Save new routing process instances (for gateways) to the database
        /// </summary>
        private void AddNewInstances()
        {
            foreach (cf_bp_worker_instances procInst in this.NewInstanceList)
            {
                // Only flagged instances are added. Nothing is committed here, because Update()
                // commits afterwards.
                if (procInst.AttachToPersistentLayer)
                {
                    procInst.Add(RoutingEngineAppContext.Current);
                }
            }
        }

        public void UpdateProcessInstanceAndStepCollection()
        {
            foreach (var newPrcInstance in this.NewInstanceList)
            {
                // The instance_id values must already be assigned, for example by the commit in
                // Update(), because Add throws on duplicate keys such as two unsaved instances
                // with the same id. Each step loads without the skip flag.
                this.RoutingProcessInstanceList.Add(newPrcInstance.instance_id, newPrcInstance);
                this.GetSingleCurrentRoutingStep(newPrcInstance.instance_id, newPrcInstance);
            }
            //after temp records, it can be reset
            this.NewInstanceList = new List<cf_bp_worker_instances>();
        }

        /// <summary>
        /// This function will be called in the following cases.
        /// Create attachment and insert them to database for a creation step, when Attachment Scope = "Individual" and Attachment Creation = "When Submitted".
        /// When Attachment Scope = "Individual" and Attachment Creation = "When Finished", create attachment for a step.
        /// When Attachment Scope = "Individual" and Attachment Creation = "When Finished", Execute outcome and set route for a creation step.
        /// For junction step, execute actions and set route for the step.
        /// </summary>
        /// <param name="instanceId">Worker instance id of this step.</param>
        public void Update(int instanceId)
        {
            // The indexer throws when instanceId is not in the list.
            var procInst = RoutingProcessInstanceList[instanceId];
            //Instance data will write back to DB only on the required steps.
            UpdateInstanceDataToDb(procInst);
        }

        public void UpdateInstanceDataToDb(cf_bp_worker_instances procInst)
        {
            // Does nothing unless WriteBackToDb is set. After one write the flag is cleared, so
            // calling again does nothing until some code sets it once more.
            if (WriteBackToDb)
            {
                // Load from database again to improve performance as the below function call is time-consuming.
                IsTerminated = cf_bp_main_instances.IsTerminated(RoutingEngineAppContext.Current, MainProcessInstanceId);
                procInst.Update(RoutingEngineAppContext.Current, IsTerminated);
                RoutingEngineAppContext.Current.Commit();
                WriteBackToDb = false;
            }
        }

        /// <summary>
        /// Get xml document of current routing task.
        /// </summary>
        /// <param name="recopulateCachedValue">if true, current data will repopulated regardless if it is cached or not.</param>
        /// <returns>XmlDocument Object</returns>
        public XmlDocument GetDataSetInXml(int instanceId, bool rePopulateCachedValue = false, bool fillInUndefinedNumberData = false)
        {
            XmlDocument resultSubmission;
            // When repopulating, fresh data is loaded and stored in both caches. Per-instance
            // entries for other worker ids still point to the older document.
            if (rePopulateCachedValue)
            {
                // It is necessary to fill undefined number data when lack PutTaskDataIntoDataBase step.
                VariableXMLGenerator dataSetGenerator = new VariableXMLGenerator(RoutingEngineAppContext.Current);
                dataSetGenerator.FillInUndefinedNumberData = fillInUndefinedNumberData;
                resultSubmission = dataSetGenerator.GetLatestProcessData(this.MainProcessInstanceId).ToXmlDocument();
                this.XmlDocumentListForMainInstances[this.MainProcessInstanceId] = resultSubmission;
                this.XmlDocumentList[instanceId] = resultSubmission;
            }
            else
            {
                // Without repopulation, the per-instance entry wins. Next comes the cached main
                // instance document, and only then a fresh load, which is stored in both caches.
                if (this.XmlDocumentList.ContainsKey(instanceId))
                {
                    resultSubmission = this.XmlDocumentList[instanceId];
                }
                else
                {
                    XmlDocument doc = null;
                    if (this.XmlDocumentListForMainInstances.ContainsKey(this.MainProcessInstanceId))
                    {
                        doc = this.XmlDocumentListForMainInstances[this.MainProcessInstanceId];
                    }
                    else
                    {
                        doc = new VariableXMLGenerator(RoutingEngineAppContext.Current).GetLatestProcessData(this.MainProcessInstanceId).ToXmlDocument();
                        this.XmlDocumentListForMainInstances.Add(this.MainProcessInstanceId, doc);
                    }
                    // Several worker instances can end up holding the same XmlDocument object
                    // here. An in-place change through one is visible to all of them.
                    this.XmlDocumentList.Add(instanceId, doc);
                    resultSubmission = doc;
                }
            }

            return resultSubmission;
        }

        public void ResetDataSetInXml(int instanceId)
        {
            // Only the per-instance entry is dropped. The main instance document stays cached, so
            // the next GetDataSetInXml without repopulation reuses it.
            if (this.XmlDocumentList.ContainsKey(instanceId))
            {
                this.XmlDocumentList.Remove(instanceId);
            }
        }

        public void TerminateByException()
        {
            // IsTerminated is set before cancelling, and this context is passed to
            // CancelProcessInstance. The SYSTEM user is the actor, and Terminate is the mode.
            IsTerminated = true;
            RoutingMainProcessInstance mainInst = new RoutingMainProcessInstance()
            {
                _AppContext = RoutingEngineAppContext.Current,
                MainProcessInstanceId = MainProcessInstanceId,
                ProcessId = ProcessId
            };
            mainInst.CancelProcessInstance(cf_users.GetSingleUserById(RoutingEngineAppContext.Current, BuiltInUsers.SYSTEM), BPInstanceCancelMode.Terminate, 0, this);
        }

    }
}
