using System;
using System.Linq;
using System.Linq.Expressions;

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

        /// <summary>The user with the given security identifier, or null, with the related rows <paramref name="preLoading"/> names.</summary>
        public static cf_users GetSingleUserBySid(IEntityContext appContext, string sid, Repositories.UserPreLoading preLoading)
        {
            return appContext.UserRepository.GetSingleUserBySid(sid, preLoading);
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

        private static readonly int[] ParticipantAccountTypes = { 3, 4, 7, 8 };

        /// <summary>Whether this account is a participant (its account type is one of the participant kinds).</summary>
        public bool IsParticipantUser()
        {
            return ParticipantAccountTypes.Contains(this.is_domainaccount);
        }

        /// <summary>The kind of the account (column user_type).</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public UserType UserType
        {
            get { return this.user_type; }
            set { this.user_type = value; }
        }

        /// <summary>Whether the account with the given security identifier is a participant.</summary>
        public static bool IsParticipantUser(IEntityContext appContext, string sid)
        {
            return appContext.UserRepository.IsParticipantUser(sid);
        }

        /// <summary>The active user of that name, or null.</summary>
        public static cf_users GetActiveUserByName(IEntityContext appContext, string fullUsername)
        {
            return appContext.UserRepository.GetActiveUserByName(fullUsername);
        }

        /// <summary>Whether any user meets the condition.</summary>
        public static bool ExistSingleUser(IEntityContext appContext, Expression<Func<cf_users, bool>> condition)
        {
            return appContext.UserRepository.ExistSingleUser(condition);
        }

        /// <summary>The built-in Forms Agent account, or null.</summary>
        public static cf_users GetFormsAgent(IEntityContext appContext)
        {
            return appContext.UserRepository.GetSingleFormsAgent();
        }

        /// <summary>The hosted account with that e-mail address, or null.</summary>
        public static cf_users GetHostedUser(IEntityContext appContext, string email)
        {
            return appContext.UserRepository.GetHostedUser(email);
        }

        /// <summary>Whether a hosted account has that e-mail address.</summary>
        public static bool ExistHostedUser(IEntityContext appContext, string email)
        {
            return appContext.UserRepository.ExistHostedUser(email);
        }

        /// <summary>The type of the active account of that name (a normal user when there is none).</summary>
        public static UserType GetUserType(IEntityContext appContext, string name)
        {
            return appContext.UserRepository.GetUserType(name);
        }

        /// <summary>The e-mail address of the user with the given id, or null.</summary>
        public static string GetEmailByUID(IEntityContext appContext, int userId)
        {
            return appContext.UserRepository.GetEmailByUID(userId);
        }

        /// <summary>The e-mail address of the user with the given security identifier, or null.</summary>
        public static string GetEmailBySID(IEntityContext appContext, string sid)
        {
            return appContext.GetPersistenceContext().cf_users.Where(u => u.sid == sid).Select(u => u.email).FirstOrDefault();
        }

        /// <summary>The e-mail address of the user of that name, or null.</summary>
        public static string GetEmailByUserName(IEntityContext appContext, string name)
        {
            return appContext.UserRepository.GetEmailByUserName(name);
        }

        /// <summary>How many participants are active.</summary>
        public static int GetActiveParticipantsCount(IEntityContext appContext)
        {
            return appContext.UserRepository.GetActiveParticipantsCount();
        }

        /// <summary>Whether an active participant has that name.</summary>
        public static bool ActiveParticipantIsExisted(IEntityContext appContext, string userName)
        {
            return appContext.UserRepository.ActiveParticipantIsExisted(userName);
        }

        /// <summary>Whether an active participant other than the given user has that name.</summary>
        public static bool ActiveParticipantIsExisted(IEntityContext appContext, string userName, int userId)
        {
            return appContext.UserRepository.ActiveParticipantIsExisted(userName, userId);
        }

        /// <summary>Whether a participant other than the one with the given security identifier has that name.</summary>
        public static bool ExistParticipantUser(IEntityContext appContext, string sid, string name)
        {
            return appContext.UserRepository.ExistParticipantUser(sid, name);
        }

        /// <summary>Updates the editable names and e-mail address of the user with the given security identifier.</summary>
        public static void UpdateUserBySid(IEntityContext appContext, string sid, string fullName, bool fullNameEditable, string friendlyName,
            bool friendlyNameEditable, string emailAddr, bool emailAddrEditable)
        {
            appContext.UserRepository.UpdateUserBySid(sid, fullName, fullNameEditable, friendlyName, friendlyNameEditable, emailAddr, emailAddrEditable);
        }

        /// <summary>Sets the (encrypted) password and its salt of the user with the given security identifier.</summary>
        public static void ResetPassword(IEntityContext appContext, string sid, string password, string salt)
        {
            appContext.UserRepository.ResetPassword(sid, password, salt);
        }

        /// <summary>Records a new snapshot when the user's name, display name, e-mail or identifier changed since the newest one.</summary>
        public void UpdateSnapshot()
        {
            GetLatestSnapshot();
        }
    }
}
