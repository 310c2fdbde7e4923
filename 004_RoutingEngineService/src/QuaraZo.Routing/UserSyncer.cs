// Stand-in for the routing engine's synchronization of the users with the directory (the directory server that the
// accounts come from cannot be had here, and no account to read it with is kept). It keeps what the web application
// reads of a synchronization: one runs at a time in the background, its state, and when the accounts were last synchronized
// (the option LastSyncAccountTime that the authorization page shows); it reads no directory.
using System;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    public static class UserSyncer
    {
        private static readonly object SyncLock = new object();
        private static UserSyncStatus _Status = UserSyncStatus.Idle;

        public static UserSyncStatus Status
        {
            get { return _Status; }
        }

        /// <summary>Sets the state, for the synchronization of the groups' members (GroupMembersSyncHelper), which shares it.</summary>
        public static void SetStatus(UserSyncStatus status)
        {
            _Status = status;
        }

        /// <summary>Starts a synchronization in the background; with <paramref name="checkStatus"/> none while one runs.</summary>
        public static void Start(SyncUserType type, bool checkStatus)
        {
            lock (SyncLock)
            {
                if (checkStatus && _Status == UserSyncStatus.InProgress)
                {
                    return;
                }
                _Status = UserSyncStatus.InProgress;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (var appContext = new EntityContext())
                    using (var options = new OptionRepository(appContext))
                    {
                        options.SetLastSyncAccountTime();
                        appContext.Commit();
                    }
                    _Status = UserSyncStatus.Completed;
                }
                catch (Exception ex)
                {
                    _Status = UserSyncStatus.Failed;
                    FormsLoggingService.Current.LogInfo("The users' synchronization failed: " + ex.Message, sourceLocation: "UserSyncer");
                }
            });
        }
    }
}
