using System.ServiceModel;
using QuaraZo.DataObjects;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing engine service's WCF contract: the web application starts routing of a submission through it
    /// (waiting for the answer or not), goes on with a step an outside workflow finished, cancels process instances and asks whether the engine can work.
    /// </summary>
    [ServiceContract]
    public interface IRoutingEngineService
    {
        [OperationContract]
        void CancelProcessInstance(int[] bpInstanceIdList);

        /// <summary>Queues the attachment migration (a cf_volume_migration row) of the business process for the service to run.</summary>
        [OperationContract]
        void EnqueueMigration(string bpName, int migrationId);

        [OperationContract]
        RoutingResponseParameters StartRouting_Sync(RoutingRequestParameters requestParameters);

        [OperationContract(IsOneWay = true)]
        void StartRouting_Async(RoutingRequestParameters requestParameters);

        [OperationContract]
        bool IsInGoodCondition(bool isDemo);

        /// <summary>
        /// An outside workflow a step waited on has finished: the waiting step goes on with the workflow's data and outcome.
        /// </summary>
        [OperationContract]
        RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification);

        /// <summary>
        /// The repository profile's credentials changed: its sign-in is tried again at the next automatic retry.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ResetGlobalProfile(int profileId);

        /// <summary>The data retention settings changed: the retention timer is scheduled again from them.</summary>
        [OperationContract(IsOneWay = true)]
        void ResetDataRetentionTimer();

        /// <summary>Exports the process instances (or tasks) the parameters ask for to a file; returns the file's path.</summary>
        [OperationContract]
        string ExportProcessInstance_Sync(FormsModel.SharedContracts.ReportingExportParameters para);

        /// <summary>The same export, without waiting for it.</summary>
        [OperationContract(IsOneWay = true)]
        void ExportProcessInstance_Async(FormsModel.SharedContracts.ReportingExportParameters para);

        /// <summary>Runs the report schedule <paramref name="schedulingId"/> of the subview at the times it gives (in place of its former times).</summary>
        [OperationContract]
        void RegisterScheduledEmailTrigger(FormsModel.SharedContracts.ReportSchedulingParameters schedulingParameters, FormsModel.SharedContracts.ReportEmailParameters emailParameters,
            FormsDataObjects.SaveToObnevio.STLConf saveToObnevioConfiguration, int subViewId, int schedulingId);

        /// <summary>
        /// Synchronizes the users with the directory in the background; with <paramref name="checkStatus"/> not while one
        /// already runs.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ManualSyncUsers(FormsModel.SharedContracts.SyncUserType type, bool checkStatus);

        /// <summary>The state of the last synchronization with the directory (of the users, or of the groups' members).</summary>
        [OperationContract]
        FormsModel.SharedContracts.UserSyncStatus GetSyncStatus();

        /// <summary>Stops the report schedule and forgets its times.</summary>
        [OperationContract]
        void DeleteScheduledEmailTrigger(int schedulingId);

        /// <summary>Has the report schedules of the report part <paramref name="oldSubViewId"/> run for <paramref name="newSubViewId"/> (the part that replaced it).</summary>
        [OperationContract]
        void UpdateScheduledEmailTriggerSubViewId(int oldSubViewId, int newSubViewId);

        /// <summary>Reads again from the directory the members of the groups <paramref name="groupSids"/> (null: every active group), in the background.</summary>
        [OperationContract(IsOneWay = true)]
        void SyncGroupMembers(string[] groupSids);
    }
}
