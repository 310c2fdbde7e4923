using System;
using System.Collections.Generic;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using Lfds.Client;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.LFDSSync
{
    /// <summary>
    /// Syncs the participants of Forms with a group of the directory server (LFDS): each member of the group becomes
    /// (or stays) an active participant account with the name, display name and e-mail the directory has for it. The
    /// directory is the one the server's options name (LFDSServer, LFDSDb, LFDSSSL); one sync runs at a time, and the
    /// report of the last one and the users it failed on are kept until the next.
    /// </summary>
    public static class LfdsSyncHelper
    {
        /// <summary>The account type of a participant (column cf_users.is_domainaccount).</summary>
        private const int PARTICIPANT_ACCOUNT = 3;

        /// <summary>
        /// Sync holds this lock for its whole run, so a second Sync waits for the first to end
        /// rather than running beside it.
        /// </summary>
        private static readonly object SyncLock = new object();
        private static string _Server;
        private static string _Database;
        private static bool _UseSsl;
        /// <summary>
        /// The report and the failed list are replaced with new objects, never cleared, so a caller
        /// still holding the previous ones keeps them as they were.
        /// </summary>
        private static LFDSUserSyncReport _Report = new LFDSUserSyncReport();
        private static LFDSFailedToSyncList _FailedUsers = new LFDSFailedToSyncList();

        /// <summary>Reads which directory to sync with from the server's options and marks the syncer started.</summary>
        public static void InitializeByContext(IEntityContext appContext)
        {
            using (var options = new OptionRepository(appContext))
            {
                _Server = options.GetLFDSServer();
                _Database = options.GetLFDSDb();
                _UseSsl = options.GetIsLfdsSSL();
            }
            _Report = new LFDSUserSyncReport();
            _FailedUsers = new LFDSFailedToSyncList();
            WCFServiceRegistry.LFDSParticipantsSyncer = WCFServiceStatus.STARTED;
        }

        /// <summary>Marks the syncer not running on this server.</summary>
        public static void UnsetStatus()
        {
            WCFServiceRegistry.LFDSParticipantsSyncer = WCFServiceStatus.None;
        }

        /// <summary>Marks a sync as begun (before it runs in the background), so that the report says so at once.</summary>
        public static void SetStatusInProgress()
        {
            // Sync replaces this report again when it takes the lock, so the start time it finally
            // reports is when the work began, not when it was asked for.
            _Report = new LFDSUserSyncReport { Status = LFDSSyncStatus.InProgress, StartTime = DateTime.UtcNow };
        }

        /// <summary>Ends a sync that stopped before its end: its report says it failed.</summary>
        public static void ResetSyncStatus()
        {
            // Only a report still in progress becomes Failed; a completed report is left as it is.
            if (_Report.Status == LFDSSyncStatus.InProgress)
            {
                _Report.Status = LFDSSyncStatus.Failed;
                _Report.EndTime = DateTime.UtcNow;
            }
        }

        public static LFDSFailedToSyncList GetFailedUsers()
        {
            return _FailedUsers;
        }

        public static LFDSUserSyncReport GetUserReport()
        {
            return _Report;
        }

        /// <summary>
        /// Whether the account can sign in to the directory and read the group: null when it can, else why not.
        /// </summary>
        public static FormsErrorCode? verifyAuthentification(string user, string pass, string groupSid)
        {
            try
            {
                using (LfdsConnection connection = LfdsConnection.Open(_Server, _Database, _UseSsl, user, pass))
                {
                    // Signing in alone is not enough: the group must also be readable, as it is in
                    // Sync.
                    connection.GetGroupMembers(groupSid);
                }
                return null;
            }
            catch (LfdsException ex)
            {
                switch (ex.Error)
                {
                    case LfdsError.InvalidCredentials:
                        return FormsErrorCode.LOGIN_FAIL;
                    case LfdsError.GroupNotFound:
                        return FormsErrorCode.UserGroup_SyncGroup_GroupNotFound;
                    default:
                        // Any other directory error is reported as a failed connection.
                        return FormsErrorCode.DataSourceTestConnectFail;
                }
            }
        }

        /// <summary>
        /// Signs in to the directory as <paramref name="user"/> and makes every member of the group <paramref name="groupSid"/>
        /// an active participant, adding the new ones and updating the others; with <paramref name="deactivateRemovedUsers"/>,
        /// participants that came from the directory and are no longer members are deactivated. A user that cannot be
        /// written is listed in <see cref="GetFailedUsers"/> and the others go on; the changes are saved at the end.
        /// </summary>
        public static void Sync(string user, string pass, string groupSid, bool deactivateRemovedUsers)
        {
            lock (SyncLock)
            {
                var report = new LFDSUserSyncReport { Status = LFDSSyncStatus.InProgress, StartTime = DateTime.UtcNow };
                var failedUsers = new LFDSFailedToSyncList();
                // The report and list are published before the work starts, so GetUserReport and
                // GetFailedUsers show the running sync's counts as they grow.
                _Report = report;
                _FailedUsers = failedUsers;

                IList<LfdsUser> members;
                // When the directory cannot be reached, the exception leaves Sync before anything
                // is written, and the report stays InProgress until ResetSyncStatus marks it
                // failed.
                using (LfdsConnection connection = LfdsConnection.Open(_Server, _Database, _UseSsl, user, pass))
                {
                    members = connection.GetGroupMembers(groupSid);
                }

                using (var appContext = new EntityContext())
                {
                    var users = appContext.GetPersistenceContext().cf_users;
                    foreach (LfdsUser member in members)
                    {
                        try
                        {
                            // A member without an identifier or a name is listed as failed instead
                            // of being written.
                            if (string.IsNullOrEmpty(member.Sid) || string.IsNullOrEmpty(member.UserName))
                            {
                                throw new InvalidOperationException("The directory gives the user no identifier or no name.");
                            }
                            // An account found only by sid gets lfds_sid set in the branch below,
                            // so the next sync finds it by lfds_sid.
                            cf_users account = users.FirstOrDefault(u => u.lfds_sid == member.Sid) ?? users.FirstOrDefault(u => u.sid == member.Sid);
                            if (account == null)
                            {
                                users.Add(new cf_users
                                {
                                    sid = member.Sid,
                                    lfds_sid = member.Sid,
                                    username = member.UserName,
                                    displayname = member.DisplayName,
                                    email = member.Email,
                                    is_domainaccount = PARTICIPANT_ACCOUNT,
                                    user_type = UserType.Participant,
                                    is_activated = 1
                                });
                                report.Added++;
                            }
                            else if (account.username != member.UserName || account.displayname != member.DisplayName || account.email != member.Email
                                || account.lfds_sid != member.Sid || account.is_activated != 1)
                            {
                                account.username = member.UserName;
                                account.displayname = member.DisplayName;
                                account.email = member.Email;
                                account.lfds_sid = member.Sid;
                                account.is_activated = 1;
                                report.Updated++;
                            }
                        }
                        catch (Exception ex)
                        {
                            failedUsers.Add(new LFDSFailedToSyncUser { Sid = member.Sid, UserName = member.UserName, Reason = ex.Message });
                        }
                    }

                    if (deactivateRemovedUsers)
                    {
                        // This list also holds the sids of members that failed above, so a failing
                        // member is not deactivated.
                        List<string> memberSids = members.Select(m => m.Sid).ToList();
                        // Only accounts that came from the directory (lfds_sid set), are still
                        // active and are participants are deactivated.
                        foreach (cf_users removed in users.Where(u => u.lfds_sid != null && u.is_activated == 1 && !memberSids.Contains(u.lfds_sid)).ToList().Where(u => u.IsParticipantUser()))
                        {
                            removed.is_activated = 0;
                            report.Deactivated++;
                        }
                    }
                    // Nothing is saved before this single commit; if it throws, the report stays
                    // InProgress.
                    appContext.Commit();
                }

                // Total counts every member the directory returned. For example, 10 members with 2
                // failed, 3 added and 1 updated give Total 10, Failed 2, Added 3 and Updated 1.
                report.Total = members.Count;
                report.Failed = failedUsers.Count;
                report.Status = LFDSSyncStatus.Completed;
                report.EndTime = DateTime.UtcNow;
            }
        }
    }
}
