using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using QuaraZo.CommonUtils;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing engine's WCF service: routes a submission (waiting for the answer or in the background), cancels
    /// process instances and tells whether the engine can work. Each call gets its own RoutingEngineAppContext
    /// (<see cref="RoutingEngineAppContextBehaviorAttribute"/>).
    /// </summary>
    [RoutingEngineAppContextBehavior]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RoutingEngineService : IRoutingEngineService
    {
        public RoutingResponseParameters StartRouting_Sync(RoutingRequestParameters requestParameters)
        {
            RoutingEngineThrottler.StartNewSubmission();
            if (RoutingEngineThrottler.IsRoutingEngineDisabled)
            {
                return new RoutingResponseParameters { WaitForLater = true };
            }
            RoutingEngineAppContext.Current.IsSyncTrigger = true;
            Route(RoutingEngineAppContext.Current, requestParameters);
            return RoutingEngineAppContext.Current.RoutingResponse ?? new RoutingResponseParameters { ActionSuccess = true };
        }

        public void StartRouting_Async(RoutingRequestParameters requestParameters)
        {
            StartRouting_Async(requestParameters, RoutingMode.Standard);
        }

        /// <summary>
        /// Routes the request on a thread of its own with a context of its own; the throttler counts it while it runs.
        /// </summary>
        public void StartRouting_Async(RoutingRequestParameters requestParameters, RoutingMode routingMode)
        {
            if (routingMode == RoutingMode.Standard)
            {
                RoutingEngineThrottler.StartNewSubmission();
            }
            RoutingEngineThrottler.AddAsyncWorkingOnCount();
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() =>
            {
                try
                {
                    Route(RoutingEngineAppContext.Current, requestParameters);
                    if (routingMode == RoutingMode.OverflowRouting && requestParameters.ProcessDataSet?.HeaderData?.SubmissionUniqueId != null)
                    {
                        OverflowSubmissions.AddToRoutingProcessedSubmissions(requestParameters.ProcessDataSet.HeaderData.SubmissionUniqueId,
                            RoutingEngineAppContext.Current.RoutingResponse?.WaitForLater ?? false);
                    }
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, ex);
                }
                finally
                {
                    RoutingEngineThrottler.DecrementAsyncWorkingOnCount();
                    RoutingEngineAppContext.Current.ClearPersistenceContext();
                    RoutingEngineAppContext.Current.Detach();
                }
            }, false);
        }

        public void EnqueueMigration(string bpName, int migrationId)
        {
            AttachmentMigration.Current.EnqueueMigration(bpName, migrationId);
        }

        public void CancelProcessInstance(int[] bpInstanceIdList)
        {
            RoutingEngineAppContext context = RoutingEngineAppContext.Current;
            cf_users systemUser = cf_users.GetSingleUserById(context, BuiltInUsers.SYSTEM);
            foreach (int bpInstanceId in bpInstanceIdList)
            {
                try
                {
                    RoutingMainProcessInstance instance = new RoutingMainProcessInstance();
                    instance._AppContext = context;
                    instance.MainProcessInstanceId = bpInstanceId;
                    instance.CancelProcessInstance(systemUser, BPInstanceCancelMode.Terminate);
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(context, ex);
                }
            }
        }

        /// <summary>
        /// Of the overflow submissions handed to the routing (<paramref name="processedSubmissions"/>, by their unique ids),
        /// those not known to be done yet. A routed one's request file is deleted (it is done), one the engine put off
        /// (wait for later) is queued again; one the routing has not reported on is done when its submission belongs to a
        /// process instance, else it stays.
        /// </summary>
        public static HashSet<string> CheckSubmissionsGetNonProcessed(HashSet<string> processedSubmissions, RoutingEngineAppContext context,
            ConcurrentDictionary<string, byte> routingProcessedSubmissions)
        {
            var nonProcessed = new HashSet<string>();
            foreach (string uniqueId in processedSubmissions)
            {
                byte outcome;
                if (routingProcessedSubmissions.TryRemove(uniqueId, out outcome))
                {
                    if (outcome == 2)
                    {
                        OverflowSubmissions.AddToDoSubmissions(uniqueId);
                        continue;
                    }
                }
                else
                {
                    Guid submissionGuid;
                    bool routed = Guid.TryParse(uniqueId, out submissionGuid) && context.GetPersistenceContext().cf_submissions
                        .Any(s => s.unique_id == submissionGuid && s.bp_instance_id != null);
                    if (!routed)
                    {
                        nonProcessed.Add(uniqueId);
                        continue;
                    }
                }
                RoutingRequestToFile.DeleteFile(uniqueId, false);
            }
            return nonProcessed;
        }

        /// <summary>
        /// Whether the engine can take routing requests: its database answers and the throttler has not stopped it.
        /// </summary>
        public bool IsInGoodCondition(bool isDemo)
        {
            RoutingEngineAppContext context = RoutingEngineAppContext.Current;
            context.GetPersistenceContext(); // the call's context opens its database context on first use
            return context.CheckDbConnection() && !RoutingEngineThrottler.IsRoutingEngineDisabled;
        }

        /// <summary>
        /// Goes on with the step that waited for the outside workflow, with the workflow's data and outcome; put off
        /// (WaitForLater) while the engine is throttled.
        /// </summary>
        public RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification)
        {
            if (RoutingEngineThrottler.IsRoutingEngineDisabled)
            {
                return new RoutingResponseParameters { WaitForLater = true };
            }
            RoutingEngineAppContext context = RoutingEngineAppContext.Current;
            context.Initiate(notification);
            new RoutingDispatcher().RunProcess(notification.StepId, notification.ProcessWorkerInstanceId, 0, notification.ProcessDataSet,
                notification.MainProcessInstanceId, notification.LastSubmissionId, false, null, notification.Event);
            return context.RoutingResponse ?? new RoutingResponseParameters { ActionSuccess = true };
        }

        public void ResetGlobalProfile(int profileId)
        {
            RoutingAutoRetry.Current.ResetFailedAuthentication(profileId);
        }

        public void ResetDataRetentionTimer()
        {
            DataRetentionService.Current.ResetTimer();
        }

        public string ExportProcessInstance_Sync(FormsModel.SharedContracts.ReportingExportParameters para)
        {
            return new ProcessInstanceExport(RoutingEngineAppContext.Current).Export(para);
        }

        public void ExportProcessInstance_Async(FormsModel.SharedContracts.ReportingExportParameters para)
        {
            try
            {
                ExportProcessInstance_Sync(para);
            }
            catch (Exception ex)
            {
                FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, ex);
            }
        }

        public void RegisterScheduledEmailTrigger(FormsModel.SharedContracts.ReportSchedulingParameters schedulingParameters, FormsModel.SharedContracts.ReportEmailParameters emailParameters,
            FormsDataObjects.SaveToObnevio.STLConf saveToObnevioConfiguration, int subViewId, int schedulingId)
        {
            EmailScheduledReportTrigger.RegisterScheduledEmailTrigger(schedulingParameters, emailParameters, saveToObnevioConfiguration, subViewId, schedulingId);
        }

        public void DeleteScheduledEmailTrigger(int schedulingId)
        {
            EmailScheduledReportTrigger.RemoveScheduledEmailTrigger(schedulingId);
        }

        public void UpdateScheduledEmailTriggerSubViewId(int oldSubViewId, int newSubViewId)
        {
            EmailScheduledReportTrigger.UpdateScheduledEmailTriggerSubViewId(oldSubViewId, newSubViewId);
        }

        public void ManualSyncUsers(FormsModel.SharedContracts.SyncUserType type, bool checkStatus)
        {
            UserSyncer.Start(type, checkStatus);
        }

        public FormsModel.SharedContracts.UserSyncStatus GetSyncStatus()
        {
            return UserSyncer.Status;
        }

        public void SyncGroupMembers(string[] groupSids)
        {
            UserSyncer.SetStatus(FormsModel.SharedContracts.UserSyncStatus.InProgress);
            FormsTaskFactory.StartNew<RoutingEngineAppContext>(() =>
            {
                try
                {
                    QuaraZo.CommonUtils.LFDSSync.GroupMembersSyncHelper.Sync(RoutingEngineAppContext.Current, groupSids);
                }
                catch (Exception ex)
                {
                    FormsLoggingService.Current.HandleError(RoutingEngineAppContext.Current, ex);
                }
            });
        }

        /// <summary>
        /// Starts a new instance of the request's process (no worker instance given) or resumes the worker instance
        /// with the request's action.
        /// </summary>
        private static void Route(RoutingEngineAppContext context, RoutingRequestParameters request)
        {
            context.Initiate(request);
            if (!string.IsNullOrEmpty(request.FormsHost))
            {
                context.FormsHost = request.FormsHost;
            }
            RoutingDispatcher dispatcher = new RoutingDispatcher();
            if (request.ProcessWorkerInstanceId == 0)
            {
                dispatcher.RunProcess(request.CurrentStepId, 0, request.ProcessId, 0, request.ProcessDataSet,
                    request.MainProcessInstanceId, 0, request.LastSubmissionId, request.paymentParams);
            }
            else
            {
                dispatcher.RunProcess(request.CurrentStepId, request.ProcessWorkerInstanceId, 0, request.ProcessDataSet,
                    request.MainProcessInstanceId, request.LastSubmissionId, false, request.paymentParams, null,
                    request.ActionType == ActionType.None ? ActionType.Normal : request.ActionType, request.ActionComment);
            }
            // routed (not put off): the web application's backup of the request on disk is done with, and no start routes it again
            string uniqueId = request.ProcessDataSet?.HeaderData?.SubmissionUniqueId;
            if (!string.IsNullOrEmpty(uniqueId) && !(context.RoutingResponse?.WaitForLater ?? false))
            {
                RoutingRequestToFile.DeleteFile(uniqueId, false);
            }
        }
    }
}
