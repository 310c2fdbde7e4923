/*
 * Runs directory participant synchronization for the routing engine through one shared instance
 * that hands nearly every call to LfdsSyncHelper. Start opens a short-lived database context,
 * marks the service started in the shared registry and initializes the helper with that context.
 * Stop and a failed start clear the helper's status. Sync calls are serialized on the shared
 * instance, and a failed sync resets the sync status and logs the error with its own fresh
 * context.
 */
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.LFDSSync;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using FormsModel.SharedContracts.Base;
using System;

namespace QuaraZo.Routing
{
    public sealed class LFDSParticipantSyncer : ISelfManagedService
    {
        /// <summary>
        /// Lazy creates the shared instance on first access to Current, thread-safely by default.
        /// </summary>
        static Lazy<LFDSParticipantSyncer> Instance
            = new Lazy<LFDSParticipantSyncer>(() => new LFDSParticipantSyncer());
        public static LFDSParticipantSyncer Current => Instance.Value;

        public void ServiceStart(object[] args)
        {
            using (LFFormsEntities lfFormsEntities = new LFFormsEntities())
            {
                using (RoutingEngineAppContext appContext = new RoutingEngineAppContext(lfFormsEntities))
                {
                    try
                    {
                        // The registry flag is set before initialization, so if
                        // InitializeByContext throws, the catch clears the helper's status and
                        // logs the error instead of letting it leave the start call.
                        FormsModel.SharedContracts.WCFServiceRegistry.LFDSParticipantsSyncer = FormsModel.SharedContracts.WCFServiceStatus.STARTED;
                        LfdsSyncHelper.InitializeByContext(appContext);
                        FormsLoggingService.Current.LogInfo("LFDS participant syncer thread started successfully.", sourceLocation: "Routing engine onStart evt");
                    }
                    catch (Exception ex)
                    {
                        LfdsSyncHelper.UnsetStatus();
                        FormsLoggingService.Current.HandleError(appContext, ex);
                    }
                }
            }
        }

        public void ServiceStop()
        {
            LfdsSyncHelper.UnsetStatus();
        }

        public LFDSFailedToSyncList GetFailedUsers()
        {
            return LfdsSyncHelper.GetFailedUsers();
        }

        public LFDSUserSyncReport GetLFDSSyncReport()
        {
            return LfdsSyncHelper.GetUserReport();
        }

        public void LFDSParticipantSync(string user, string pass, string groupSid)
        {
            // Locking on Current rather than this serializes all syncs across callers, so only one
            // Sync runs at a time.
            lock (Current)
            {
                try
                {
                    LfdsSyncHelper.Sync(user, pass, groupSid, false);
                }
                catch (Exception ex)
                {
                    // The context is created only on failure because it is needed just for
                    // logging, and the sync status is reset before the error is handled.
                    using (LFFormsEntities lfFormsEntities = new LFFormsEntities())
                    {
                        using (RoutingEngineAppContext entityContext = new RoutingEngineAppContext(lfFormsEntities))
                        {
                            LfdsSyncHelper.ResetSyncStatus();
                            FormsLoggingService.Current.HandleError(entityContext, ex);
                        }
                    }
                }
            }
        }

        public void SetStatusInProgress()
        {
            LfdsSyncHelper.SetStatusInProgress();
        }

        public FormsErrorCode? verifyAuthentification(string user, string pass, string groupSID)
        {
            return LfdsSyncHelper.verifyAuthentification(user, pass, groupSID);
        }

        public void ResetSyncStatus()
        {
            LfdsSyncHelper.ResetSyncStatus();
        }
    }
}
