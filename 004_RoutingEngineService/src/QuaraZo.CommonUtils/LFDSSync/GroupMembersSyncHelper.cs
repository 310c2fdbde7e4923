using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using FormsModel.SharedContracts;
using Lfds.Client;
using QuaraZo.EntityModels;
using QuaraZo.Routing;

namespace QuaraZo.CommonUtils.LFDSSync
{
    /// <summary>
    /// Syncs the members of Forms' groups with the directory server (LFDS): each active group's members (cf_usergroups'
    /// users) become the accounts of the users the directory lists in the group of the same SID. The directory and the
    /// account that reads it are the server's options (LFDSServer, LFDSDb, LFDSSSL, LFDSUserName and LFDSPassword,
    /// encrypted); one sync runs at a time, and its state is the routing engine's synchronization state (UserSyncer).
    /// </summary>
    public static class GroupMembersSyncHelper
    {
        private static readonly object SyncLock = new object();

        /// <summary>
        /// Reads the members of the active groups <paramref name="groupSids"/> (null: every active group) from the directory
        /// and saves them; the status says whether it completed or failed.
        /// </summary>
        public static void Sync(IEntityContext appContext, string[] groupSids)
        {
            lock (SyncLock)
            {
                UserSyncer.SetStatus(UserSyncStatus.InProgress);
                try
                {
                    var db = appContext.GetPersistenceContext();
                    var options = new OptionRepository(appContext);
                    IQueryable<cf_usergroups> query = db.cf_usergroups.Include(g => g.cf_users).Where(g => g.is_activated == 1);
                    if (groupSids != null)
                    {
                        query = query.Where(g => groupSids.Contains(g.sid));
                    }
                    List<cf_usergroups> groups = query.ToList();
                    using (LfdsConnection connection = LfdsConnection.Open(options.GetLFDSServer(), options.GetLFDSDb(), options.GetIsLfdsSSL(),
                        options.GetLFDSUserName(), LFEncryptionProvider.Decrypt(options.GetFormsOptions(OptionKeys.LFDSPassword))))
                    {
                        foreach (cf_usergroups group in groups)
                        {
                            List<string> memberSids = connection.GetGroupMembers(group.sid).Select(m => m.Sid).ToList();
                            List<cf_users> members = db.cf_users.Where(u => memberSids.Contains(u.lfds_sid) || memberSids.Contains(u.sid)).ToList();
                            group.cf_users.Clear();
                            members.ForEach(group.cf_users.Add);
                        }
                    }
                    appContext.Commit();
                    UserSyncer.SetStatus(UserSyncStatus.Completed);
                }
                catch
                {
                    UserSyncer.SetStatus(UserSyncStatus.Failed);
                    throw;
                }
            }
        }
    }
}
