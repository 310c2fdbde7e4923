using System;
using System.ServiceModel;
using QuaraZo.DataObjects;
using QuaraZo.Routing;

namespace FormsModel.SharedContracts
{
    /// <summary>The routing engine service as its callers in the shared services and the web application see it.</summary>
    public interface IRoutingEngineServiceProxy
    {
        /// <summary>
        /// Starts routing of the request: with <paramref name="isSync"/> waits for the engine's answer, else hands it over and
        /// returns null. <paramref name="timeoutMinutes"/> bounds the call (0: the default of 20 minutes).
        /// </summary>
        RoutingResponseParameters TriggerRouting(RoutingRequestParameters requestParameters, bool isSync, int timeoutMinutes);

        /// <summary>
        /// Tells the routing engine that the global repository profile changed, so that the steps that save with it, put
        /// off because its sign-in failed, are retried with it.
        /// </summary>
        void ResetGlobalProfile(int profileId);

        /// <summary>Whether the routing engine service answers and can take routing requests (its database answers, it is not throttled).</summary>
        bool IsRoutingEngineRunning();

        /// <summary>The state of the routing engine's last synchronization of the users; fails when the service does not answer.</summary>
        UserSyncStatus GetSyncStatus();

        /// <summary>Has the routing engine cancel (terminate) the process instances.</summary>
        void CancelProcessInstance(int[] bpInstanceIdList);

        /// <summary>
        /// Hands the routing engine the notice that an outside workflow a step waited on has finished; waits for its answer
        /// (WaitForLater when the engine is throttled and the notice must be kept and sent again).
        /// </summary>
        RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification);

        /// <summary>Has the routing engine run the report schedule at the times it gives (in place of its former times).</summary>
        void RegisterScheduledEmailTrigger(ReportSchedulingParameters schedulingParameters, ReportEmailParameters emailParameters, FormsDataObjects.SaveToObnevio.STLConf saveToObnevioConfiguration, int subViewId, int schedulingId);

        /// <summary>Has the routing engine stop the report schedule.</summary>
        void DeleteScheduledEmailTrigger(int schedulingId);

        /// <summary>Has the routing engine run the schedules of the report part <paramref name="oldSubViewId"/> for <paramref name="newSubViewId"/>.</summary>
        void UpdateScheduledEmailTriggerSubViewId(int oldSubViewId, int newSubViewId);
    }

    /// <summary>
    /// A client of the routing engine service's WCF endpoint (the client endpoint "RoutingEngineServiceProxy" of the
    /// configuration), one channel per call.
    /// </summary>
    public class RoutingEngineServiceProxy : IRoutingEngineServiceProxy
    {
        private const int DEFAULT_TIMEOUT_MINUTES = 20;

        public RoutingResponseParameters TriggerRouting(RoutingRequestParameters requestParameters, bool isSync, int timeoutMinutes)
        {
            return Call(proxy =>
            {
                if (isSync)
                {
                    return proxy.StartRouting_Sync(requestParameters);
                }
                proxy.StartRouting_Async(requestParameters);
                // The asynchronous call returns null once the service has taken the request, not
                // when routing ends.
                return null;
            }, timeoutMinutes > 0 ? timeoutMinutes : DEFAULT_TIMEOUT_MINUTES);
        }

        public void ResetGlobalProfile(int profileId)
        {
            // The true is returned only because Call needs a value.
            Call(proxy => { proxy.ResetGlobalProfile(profileId); return true; });
        }

        /// <summary>Has the routing engine service export what <paramref name="parameters"/> ask for; returns the path of the file written.</summary>
        public string ExportProcessInstance(ReportingExportParameters parameters)
        {
            return Call(proxy => proxy.ExportProcessInstance_Sync(parameters), DEFAULT_TIMEOUT_MINUTES);
        }

        public void CancelProcessInstance(int[] bpInstanceIdList)
        {
            Call(proxy => { proxy.CancelProcessInstance(bpInstanceIdList); return true; }, DEFAULT_TIMEOUT_MINUTES);
        }

        /// <summary>Has the routing engine service schedule its data retention timer again from the saved settings.</summary>
        public void ResetDataRetentionTimer()
        {
            Call(proxy => { proxy.ResetDataRetentionTimer(); return true; });
        }

        /// <summary>Has the routing engine service run the attachment migration of the business process.</summary>
        public void EnqueueMigration(string bpName, int migrationId)
        {
            Call(proxy => { proxy.EnqueueMigration(bpName, migrationId); return true; });
        }

        public void RegisterScheduledEmailTrigger(ReportSchedulingParameters schedulingParameters, ReportEmailParameters emailParameters, FormsDataObjects.SaveToObnevio.STLConf saveToObnevioConfiguration, int subViewId, int schedulingId)
        {
            Call(proxy => { proxy.RegisterScheduledEmailTrigger(schedulingParameters, emailParameters, saveToObnevioConfiguration, subViewId, schedulingId); return true; });
        }

        public void DeleteScheduledEmailTrigger(int schedulingId)
        {
            Call(proxy => { proxy.DeleteScheduledEmailTrigger(schedulingId); return true; });
        }

        public void UpdateScheduledEmailTriggerSubViewId(int oldSubViewId, int newSubViewId)
        {
            Call(proxy => { proxy.UpdateScheduledEmailTriggerSubViewId(oldSubViewId, newSubViewId); return true; });
        }

        /// <summary>Has the routing engine synchronize the users with the directory, unless a synchronization runs.</summary>
        public void ManualSyncUsersCheckStatus(SyncUserType type)
        {
            // The second argument asks the engine to check whether a synchronization already runs.
            Call(proxy => { proxy.ManualSyncUsers(type, true); return true; });
        }

        /// <summary>Has the routing engine synchronize the users with the directory, also while a synchronization runs.</summary>
        public void ManualSyncUsersIgnoreStatus(SyncUserType type)
        {
            Call(proxy => { proxy.ManualSyncUsers(type, false); return true; });
        }

        /// <summary>The state of the routing engine's last synchronization of the users.</summary>
        public UserSyncStatus GetSyncStatus()
        {
            return Call(proxy => proxy.GetSyncStatus());
        }

        /// <summary>Has the routing engine read again the members of the groups <paramref name="groupSids"/> (null: every active group).</summary>
        public void SyncGroupMembers(string[] groupSids)
        {
            Call(proxy => { proxy.SyncGroupMembers(groupSids); return true; });
        }

        public bool IsRoutingEngineRunning()
        {
            try
            {
                return Call(proxy => proxy.IsInGoodCondition(false));
            }
            catch (CommunicationException)
            {
                return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public RoutingResponseParameters ProcessNotification(RoutingCallbackNotification notification)
        {
            return Call(proxy => proxy.ProcessNotification(notification), DEFAULT_TIMEOUT_MINUTES);
        }

        // One channel for the call (bounded by timeoutMinutes when given, else the binding's own timeout), aborted when
        // it faulted, else closed.
        private static T Call<T>(Func<IRoutingEngineService, T> call, int timeoutMinutes = 0)
        {
            // A new factory per call, built from the configuration's endpoint each time and closed
            // at the end of the call.
            var factory = new ChannelFactory<IRoutingEngineService>("RoutingEngineServiceProxy");
            IRoutingEngineService proxy = factory.CreateChannel();
            // Without a positive timeout, the binding's own operation timeout applies.
            if (timeoutMinutes > 0)
            {
                ((IContextChannel)proxy).OperationTimeout = TimeSpan.FromMinutes(timeoutMinutes);
            }
            try
            {
                return call(proxy);
            }
            finally
            {
                // A faulted channel cannot be closed (Close throws there), so it is aborted
                // instead.
                if (((IClientChannel)proxy).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)proxy).Abort();
                }
                else
                {
                    ((IClientChannel)proxy).Close();
                }
                // The factory is closed only after its channel has been closed or aborted.
                factory.Close();
            }
        }
    }
}
