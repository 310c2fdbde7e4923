using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_users
    {
        /// <summary>The user with the given id, or null.</summary>
        public static cf_users GetSingleUserById(IEntityContext appContext, int userId)
        {
            return appContext.GetPersistenceContext().cf_users.FirstOrDefault(u => u.user_id == userId);
        }

        /// <summary>The user with the given security identifier, or null.</summary>
        public static cf_users GetSingleUserBySid(IEntityContext appContext, string sid)
        {
            return appContext.GetPersistenceContext().cf_users.FirstOrDefault(u => u.sid == sid);
        }

        /// <summary>The user with the given security identifier, or null.</summary>
        public static cf_users GetUserBySID(IEntityContext appContext, string sid)
        {
            return GetSingleUserBySid(appContext, sid);
        }

        /// <summary>The name to show: the display name, or the user name where there is none.</summary>
        public string GetDisplayName()
        {
            return string.IsNullOrEmpty(this.displayname) ? this.username : this.displayname;
        }

        /// <summary>The kind of account, as the name of its <see cref="user_type"/>.</summary>
        public string UserType
        {
            get { return this.user_type.ToString(); }
        }

        /// <summary>
        /// Whether the account is a participant: its is_domainaccount code is 3 (a Forms participant), 4 (a participant
        /// from the repository), 7 (an LDAP participant) or 8 (a participant from another directory).
        /// </summary>
        public bool IsParticipantUser()
        {
            return this.is_domainaccount == 3 || this.is_domainaccount == 4 || this.is_domainaccount == 7 || this.is_domainaccount == 8;
        }

        /// <summary>The display name as stored (null where there is none).</summary>
        public string GetRawDisplayName()
        {
            return this.displayname;
        }

        /// <summary>
        /// Records the user's name, display name and e-mail as they are now in a new snapshot of the user,
        /// which the rows written from now on refer to.
        /// </summary>
        public cf_user_snapshot CreateNewSnapshot()
        {
            var snapshot = new cf_user_snapshot
            {
                cf_users = this,
                sid = this.sid,
                username = this.username,
                displayname = this.displayname,
                email = this.email
            };
            this.cf_user_snapshot.Add(snapshot);
            return snapshot;
        }

        /// <summary>
        /// The user's newest snapshot; a new one when the user has none yet or has changed since the newest.
        /// </summary>
        public cf_user_snapshot GetLatestSnapshot()
        {
            var latest = this.cf_user_snapshot.OrderByDescending(s => s.id).FirstOrDefault();
            if (latest == null || latest.username != this.username || latest.displayname != this.displayname
                || latest.email != this.email || latest.sid != this.sid)
            {
                latest = CreateNewSnapshot();
            }
            return latest;
        }
    }
}
