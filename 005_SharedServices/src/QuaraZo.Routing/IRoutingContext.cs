/*
 * Declares the contract a single routing run is driven through; it has no behaviour of its own.
 * Properties carry the run's identity, inputs and caller settings, the worker instances and steps
 * in flight, int-keyed data documents, and flags read back afterwards. Methods fall into groups:
 * lock and de-duplication helpers keyed by main instance id, step lookup for one instance or all,
 * moving cache between worker instances, and writing state back.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The state of one routing run of a process instance (RoutingContext): the process, the worker instances being
    /// routed and their current steps, the submitted data and the caller's settings, with the operations that move
    /// the run on and write it back.
    /// </summary>
    public interface IRoutingContext
    {
        int BPId { get; set; }
        string BPName { get; set; }
        int ProcessId { get; set; }
        PaymentParams paymentParams { get; set; }
        RoutingContinuationEvent ContinuationEvent { get; set; }
        int MainProcessInstanceId { get; set; }
        SubmissionDataSet InputData { get; set; }
        int LastSubmissionId { get; set; }
        int? Initiator_uid { get; set; }
        DateTime StartDate { get; set; }
        string CustomizedTitle { get; set; }
        bool? AutoRetrying { get; set; }
        Exception LastException { get; set; }
        int StartWIStepId { get; set; }
        int InitialWI { get; set; }
        bool SendSuspendedEmailEnabled { get; set; }
        bool ShouldSendSuspendedEmail { get; set; }
        string SuspendNotificationStr { get; set; }
        bool IsSubmissionDataStored { get; set; }
        bool AssignmentSuccess { get; set; }
        Dictionary<int, cf_bp_worker_instances> RoutingProcessInstanceList { get; set; }
        List<cf_bp_worker_instances> NewInstanceList { get; set; }
        Dictionary<int, FlowObject> CurrentRoutingStepList { get; set; }
        bool WriteBackToDb { get; set; }
        /// <summary>
        /// RoutingMainProcessInstance.CancelProcessInstance sets this to true on a context passed
        /// to it, only in terminate mode, after marking the rows and before committing.
        /// </summary>
        bool IsTerminated { get; set; }
        Dictionary<int, XmlDocument> XmlDocumentList { get; set; }
        Dictionary<int, XmlDocument> XmlDocumentListForMainInstances { get; set; }
        Dictionary<int, Dictionary<int, int>> stepOccurCount { get; set; }

        string FormsHost { get; }
        int CurrentLogonFormUser { get; }
        ExternalSubmitter ExternalSubmitter { get; }
        bool IsSyncTrigger { get; }
        bool ReturnValueForManualTrigger { get; set; }
        RoutingResponseParameters RoutingResponse { get; set; }
        string EmailAddressForEmailApproval { get; }
        string EmailAddressForEmailApprovalNotification { get; }
        bool EmailApprovalEnabled { get; }

        /// <summary>
        /// The bool reports whether the (int, int) pair was added; the matching removal takes only
        /// the main instance id, not the pair.
        /// </summary>
        bool TryAddInstStepIdToConcurrentCollection(Tuple<int, int> instStepId, int mainInstanceId);
        /// <summary>
        /// Hands out a lock object through the out parameter; TryRemoveLockForMainInstance takes
        /// the same main instance id, so pair the two calls.
        /// </summary>
        void TryGetLockForMainInstance(int mainInstanceId, out object lck);
        void TryRemoveLockForMainInstance(int mainInstanceId);
        void TryRemoveInstStepIdFromConcurrentCollection(int mainInstanceId);
        void GetSingleCurrentRoutingStep(int instanceId, cf_bp_worker_instances processInstance, bool skipOrInterruptCurrentStep = false);
        void GetAllSubsequentRoutingSteps();
        /// <summary>
        /// The source id is nullable here and in DeleteSourceInstance, so implementations must
        /// accept a call with no source instance.
        /// </summary>
        void CarryOverCacheForNewWorkerInstance(int? sourceInstanceId, int destinationInstanceId);
        void DeleteSourceInstance(int? sourceInstanceId);
        void Update();
        void UpdateProcessInstanceAndStepCollection();
        void Update(int instanceId);
        void UpdateInstanceDataToDb(cf_bp_worker_instances procInst);
        /// <summary>
        /// Both flags default to false, so a plain call asks for neither.
        /// </summary>
        XmlDocument GetDataSetInXml(int instanceId, bool rePopulateCachedValue = false, bool fillInUndefinedNumberData = false);
        void ResetDataSetInXml(int instanceId);
        void TerminateByException();
    }
}
