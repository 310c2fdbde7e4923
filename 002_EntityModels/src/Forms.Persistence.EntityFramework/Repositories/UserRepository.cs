using Newtonsoft.Json;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The accounts (cf_users), their snapshots, tenant mappings, roles and profiles (cf_user_profile, by sid).
    /// The kind of an account is its is_domainaccount code, as the user lists of the web application read it:
    /// 0 a Forms named user, 1 and 6 Windows named users, 5 an LDAP named user; 3 a Forms participant,
    /// 4 a participant from the repository (the original supervisor when it has no distinguished name),
    /// 7 an LDAP participant, 8 a participant from another directory; 2 a hosted (signed-up) user.
    /// </summary>
    public class UserRepository : BaseRepository<cf_users>, IUserRepository, IAvatarRepository
    {
        private static readonly int[] NamedTypes = { 0, 1, 5, 6 };
        private static readonly int[] ParticipantTypes = { 3, 4, 7, 8 };
        private static readonly int[] WindowsTypes = { 1, 6 };
        private static readonly int[] LdapTypes = { 5, 7 };
        private const int LF_NAMED = 0, HOSTED = (int)UserType.Forms, LF_PARTICIPANT = 3; // HOSTED: the code FormsUserRegister gives the hosted users it creates

        /// <summary>Names of the built-in accounts.</summary>
        private const string FORMS_AGENT = "Forms Agent", DUMMY_USER = "Dummy User", ANONYMOUS_USER = "Anonymous User", LF_ADMIN = "admin";

        /// <summary>The role of participants, and of the system administrators.</summary>
        private const int PARTICIPANT_ROLE = 5, SYSTEM_ADMIN_ROLE = 1;

        public UserRepository(IEntityContext appContext) : base(appContext)
        {
        }

        private IQueryable<cf_users> Active { get { return All.Where(u => u.is_activated == 1); } }

        public bool ExistSingleUser(Expression<Func<cf_users, bool>> condition) { return All.Any(condition); }

        /// <summary>True when another active participant (not the given user) has the name.</summary>
        public bool ActiveParticipantIsExisted(string userName, int userId)
        {
            return Active.Any(u => u.username == userName && u.user_id != userId && ParticipantTypes.Contains(u.is_domainaccount));
        }

        public bool ActiveParticipantIsExisted(string userName)
        {
            return Active.Any(u => u.username == userName && ParticipantTypes.Contains(u.is_domainaccount));
        }

        public ICollection<cf_users> GetUsersByFilter(Expression<Func<cf_users, bool>> filter) { return All.Where(filter).ToList(); }

        public cf_users GetSingleUser(Expression<Func<cf_users, bool>> condition) { return All.FirstOrDefault(condition); }

        public cf_users GetSingleFormsAgent() { return All.FirstOrDefault(u => u.username == FORMS_AGENT && u.user_type == UserType.BuiltIn); }

        public cf_users GetSingleDummyUser() { return All.FirstOrDefault(u => u.username == DUMMY_USER && u.user_type == UserType.BuiltIn); }

        public int GetUserIdBySid(string sid) { return All.Where(u => u.sid == sid).Select(u => u.user_id).FirstOrDefault(); }

        /// <summary>The first active system administrator (by the system role of the default tenant).</summary>
        public cf_users GetFirstSysAdminUser()
        {
            return Active.Where(u => u.cf_tenant_user_mapping.Any(m => m.tenant_id == 0 && m.cf_roles.role_id == SYSTEM_ADMIN_ROLE)).OrderBy(u => u.user_id).FirstOrDefault();
        }

        public cf_users GetHostedUser(string email) { return All.FirstOrDefault(u => u.email == email && u.is_domainaccount == HOSTED); }

        public cf_users GetActiveUserByName(string fullUsername) { return Active.FirstOrDefault(u => u.username == fullUsername); }

        public cf_usergroups GetSingleUsergroupBySId(string sid) { return Context.cf_usergroups.FirstOrDefault(g => g.sid == sid); }

        public cf_users GetSingleUserBySid(string sid, UserPreLoading userPreLoadingMode = UserPreLoading.None)
        {
            IQueryable<cf_users> users = All;
            if (userPreLoadingMode.HasFlag(UserPreLoading.TenantMapping))
            {
                users = users.Include(u => u.cf_tenant_user_mapping);
            }
            return users.FirstOrDefault(u => u.sid == sid);
        }

        public cf_users GetSingleUserBySidMemoize(string sid, UserPreLoading userPreLoadingMode = UserPreLoading.None)
        {
            return Memoize(() => GetSingleUserBySid(sid, userPreLoadingMode), nameof(GetSingleUserBySid), sid, userPreLoadingMode);
        }

        public cf_users GetSingleUserById(int id) { return Find(id); }

        public cf_users GetSingleUserByIdMemoize(int id) { return Memoize(() => GetSingleUserById(id), nameof(GetSingleUserById), id); }

        public UserType? GetDomainAccountTypeBySId(string sid)
        {
            return All.Where(u => u.sid == sid).Select(u => (UserType?)u.user_type).FirstOrDefault();
        }

        /// <summary>The named users (not participants) of that name.</summary>
        public IEnumerable<cf_users> GetNormalUserByName(string fullUsername)
        {
            return All.Where(u => u.username == fullUsername && NamedTypes.Contains(u.is_domainaccount)).ToList();
        }

        public cf_users GetNormalUserByEmail(string email) { return All.FirstOrDefault(u => u.email == email && NamedTypes.Contains(u.is_domainaccount)); }

        public cf_users GetLfAdmin() { return All.FirstOrDefault(u => u.is_lfadmin == 1); }

        /// <summary>Those of the sids that belong to an account here.</summary>
        public string[] GetSIDListOfExistingAccount(string[] allSIDList) { return All.Where(u => allSIDList.Contains(u.sid)).Select(u => u.sid).ToArray(); }

        public bool ExistHostedUser(string email) { return All.Any(u => u.email == email && u.is_domainaccount == HOSTED); }

        public bool ExistHostedUser(string sid, string email) { return All.Any(u => (u.sid == sid || u.email == email) && u.is_domainaccount == HOSTED); }

        public bool IsParticipantUser(string sid) { return All.Any(u => u.sid == sid && ParticipantTypes.Contains(u.is_domainaccount)); }

        /// <summary>The type of the active account of that name (a normal user when there is none).</summary>
        public UserType GetUserType(string name)
        {
            var user = GetActiveUser(name);
            return user == null ? UserType.Normal : user.user_type;
        }

        public cf_users GetActiveUser(string name) { return GetActiveUserByName(name); }

        public bool ExistParticipantUser(string sid, string name)
        {
            return All.Any(u => (u.sid == sid || u.username == name) && ParticipantTypes.Contains(u.is_domainaccount));
        }

        public IEnumerable<cf_users> GetUsersBySID(string[] sidList) { return All.Where(u => sidList.Contains(u.sid)).ToList(); }

        public cf_users GetUserBySID(string sid) { return GetSingleUserBySid(sid); }

        public string GetSIDByUserId(int id) { return All.Where(u => u.user_id == id).Select(u => u.sid).FirstOrDefault(); }

        /// <summary>The users of the names; the names that are no user come back in <paramref name="invalidNameList"/>.</summary>
        public IEnumerable<cf_users> GetUsersByFullName(string[] fullNameList, out string[] invalidNameList)
        {
            var users = All.Where(u => fullNameList.Contains(u.username)).ToList();
            invalidNameList = fullNameList.Where(n => !users.Any(u => string.Equals(u.username, n, StringComparison.OrdinalIgnoreCase))).ToArray();
            return users;
        }

        public IEnumerable<string> GetUserNameBySID(string[] sidList) { return All.Where(u => sidList.Contains(u.sid)).Select(u => u.username).ToList(); }

        public IEnumerable<string> GetGroupNameBySID(string[] sidList) { return Context.cf_usergroups.Where(g => sidList.Contains(g.sid)).Select(g => g.full_group_name).ToList(); }

        public string GetSIDByUserName(string name) { return All.Where(u => u.username == name).Select(u => u.sid).FirstOrDefault(); }

        public string GetEmailByUserName(string name) { return All.Where(u => u.username == name).Select(u => u.email).FirstOrDefault(); }

        public bool IsUserExistingInDb(string userSID) { return All.Any(u => u.sid == userSID); }

        public IQueryable<cf_v_signup_user_in_role> GetActivatedSignUpUsers(int tenantId)
        {
            return Context.cf_v_signup_user_in_role.Where(s => s.tenant_id == tenantId && s.is_activated == 1);
        }

        public IQueryable<cf_users> GetActiveUsersByTenantId(int tenantId, FormsAuthenticationType authenticationType)
        {
            return Active.Where(u => u.cf_tenant_user_mapping.Any(m => m.tenant_id == tenantId));
        }

        public int GetActiveParticipantsCount() { return Active.Count(u => ParticipantTypes.Contains(u.is_domainaccount)); }

        public IQueryable<cf_users> GetAllNamedUsers() { return All.Where(u => NamedTypes.Contains(u.is_domainaccount)); }

        public IQueryable<cf_users> GetAllLfNamedUsers() { return All.Where(u => u.is_domainaccount == LF_NAMED); }

        public IQueryable<cf_users> GetAllWinNamedUsers() { return All.Where(u => WindowsTypes.Contains(u.is_domainaccount)); }

        public IQueryable<cf_users> GetAllLDAPUsers() { return All.Where(u => LdapTypes.Contains(u.is_domainaccount)); }

        public IQueryable<cf_users> GetAllHostedUsers() { return All.Where(u => u.is_domainaccount == HOSTED); }

        public IQueryable<cf_users> GetAllLfNamedAndLDAPUsers() { return All.Where(u => u.is_domainaccount == LF_NAMED || LdapTypes.Contains(u.is_domainaccount)); }

        public IQueryable<cf_users> GetAllActivedParticipantAndLDAPUsers()
        {
            return Active.Where(u => ParticipantTypes.Contains(u.is_domainaccount) || LdapTypes.Contains(u.is_domainaccount));
        }

        /// <summary>The system role of the user in the default tenant (0: none).</summary>
        public int GetUserRoleId(int userId)
        {
            return Context.cf_tenant_user_mapping.Where(m => m.user_id == userId && m.tenant_id == 0 && m.cf_roles != null)
                .Select(m => m.cf_roles.role_id).FirstOrDefault();
        }

        /// <summary>
        /// The role of the user on the business process (0: none); <paramref name="roleName"/> names the form role
        /// the user holds there, which a change would revoke.
        /// </summary>
        public int GetUserRoleId(int userId, int bpId, out string roleName)
        {
            var role = Context.cf_users_in_role.Where(r => r.user_id == userId && r.bizprocess_applied == bpId && r.role_id != 0)
                .Select(r => r.cf_roles).FirstOrDefault();
            roleName = role == null ? null : role.role_name;
            return role == null ? 0 : role.role_id;
        }

        public IQueryable<cf_users> GetActiveLFUsersByTenantId(int tenantId, FormsAuthenticationType authenticationType)
        {
            return All.Where(GetActiveLFUsersByTenantIdExpression(tenantId, authenticationType));
        }

        /// <summary>Active Forms accounts (not Windows ones) of the tenant.</summary>
        public Expression<Func<cf_users, bool>> GetActiveLFUsersByTenantIdExpression(int tenantId, FormsAuthenticationType authenticationType)
        {
            return u => u.is_activated == 1 && !WindowsTypes.Contains(u.is_domainaccount) && u.cf_tenant_user_mapping.Any(m => m.tenant_id == tenantId);
        }

        /// <summary>Changes the fields of the account that are given as editable.</summary>
        public void UpdateUserBySid(string sid, string fullName, bool fullNameEditable, string friendlyName, bool friendlyNameEditable, string emailAddr, bool emailAddrEditable)
        {
            var user = GetUserBySID(sid);
            if (user == null)
            {
                return;
            }
            if (fullNameEditable) user.username = fullName;
            if (friendlyNameEditable) user.displayname = friendlyName;
            if (emailAddrEditable) user.email = emailAddr;
        }

        public IEnumerable<cf_user_snapshot> GetSnapshotsBySid(string sid) { return Context.cf_user_snapshot.Where(s => s.sid == sid).ToList(); }

        public void ResetPassword(string sid, string password, string salt)
        {
            var user = GetUserBySID(sid);
            if (user != null)
            {
                user.password = password;
                user.salt = salt;
            }
        }

        /// <summary>The e-mail addresses of the users of the names, by name.</summary>
        public Dictionary<string, string> GetUserEmailsByFullName(string[] fullNameList)
        {
            return All.Where(u => fullNameList.Contains(u.username)).Select(u => new { u.username, u.email }).ToList()
                .GroupBy(u => u.username, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().email, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The account of the sid, or else the only account of the name.</summary>
        public cf_users TryToMatchUser(string sid, string fullname)
        {
            var user = GetUserBySID(sid);
            if (user == null)
            {
                var byName = All.Where(u => u.username == fullname).Take(2).ToList();
                user = byName.Count == 1 ? byName[0] : null;
            }
            return user;
        }

        public cf_users GetAnonymousUser() { return All.FirstOrDefault(u => u.username == ANONYMOUS_USER && u.user_type == UserType.BuiltIn); }

        public string GetEmailByUID(int UID) { return All.Where(u => u.user_id == UID).Select(u => u.email).FirstOrDefault(); }

        public string GetEmailByUIDMemoize(int UID) { return Memoize(() => GetEmailByUID(UID), nameof(GetEmailByUID), UID); }

        /// <summary>The user's drafts, newest first.</summary>
        public IEnumerable<cf_form_submissions> GetDrafts(string sid)
        {
            return Context.cf_form_submissions.Where(s => s.IsDraft == true && s.cf_user_snapshot.sid == sid).OrderByDescending(s => s.date_created).ToList();
        }

        public IEnumerable<cf_form_submissions> GetDrafts(cf_users u) { return GetDrafts(u.sid); }

        public void UpdateAvatar(string sid, string uniqueIdentifier) { Profile(sid, true).avatar = uniqueIdentifier; }

        /// <summary>The sid an account had before the directory (LFDS) gave it its sid.</summary>
        public string GetOldSidFromLfdsSid(string LfdsSid) { return All.Where(u => u.lfds_sid == LfdsSid).Select(u => u.sid).FirstOrDefault(); }

        /// <summary>Deactivates every account that came from the repository (saved by the caller).</summary>
        public void DisableAllRepositoryUsers()
        {
            foreach (var user in All.Where(u => u.user_type == UserType.RepositoryUser && u.is_activated == 1).ToList())
            {
                user.is_activated = 0;
            }
        }

        public cf_user_profile GetUserProfileSettings(int userId)
        {
            var sid = GetSIDByUserId(userId);
            return sid == null ? null : GetUserProfileSettings(sid);
        }

        public cf_user_profile GetUserProfileSettings(string sid) { return Context.cf_user_profile.FirstOrDefault(p => p.sid == sid); }

        /// <summary>The user's profile, made when the user has none yet and <paramref name="create"/> says so.</summary>
        private cf_user_profile Profile(string sid, bool create)
        {
            var profile = Context.cf_user_profile.Local.FirstOrDefault(p => p.sid == sid) ?? GetUserProfileSettings(sid);
            if (profile == null && create)
            {
                profile = new cf_user_profile { sid = sid };
                Context.cf_user_profile.Add(profile);
            }
            return profile;
        }

        private static List<int> Ids(string list)
        {
            return (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => { int i; return int.TryParse(s, out i) ? i : (int?)null; })
                .Where(i => i.HasValue).Select(i => i.Value).ToList();
        }

        /// <summary>The user's favorite business processes.</summary>
        public List<int> GetFavList(string sid) { var p = Profile(sid, false); return p == null ? new List<int>() : Ids(p.fav_list); }

        /// <summary>The user's favorite views.</summary>
        public List<int> GetFavViewList(string sid) { var p = Profile(sid, false); return p == null ? new List<int>() : Ids(p.fav_view_list); }

        public int GetShowPaletteOfProcessModeler(string sid) { var p = Profile(sid, false); return p == null ? 1 : p.show_palette; }

        /// <summary>Records whether the process modeler shows its palette to the user (1) or not (0).</summary>
        public void SetShowPaletteOfProcessModeler(string sid, int showPalette) { Profile(sid, true).show_palette = showPalette; }

        /// <summary>Adds the view (report) to the user's favorite views or takes it off.</summary>
        public void UpdateFavViewStatus(string sid, string viewId, ActionForFavoriteStatus action)
        {
            int id;
            if (!int.TryParse(viewId, out id))
            {
                return;
            }
            var favorites = GetFavViewList(sid);
            favorites.Remove(id);
            if (action == ActionForFavoriteStatus.ADD || action == ActionForFavoriteStatus.SetStatus)
            {
                favorites.Add(id);
            }
            Profile(sid, true).fav_view_list = string.Join(",", favorites);
        }

        /// <summary>Records the widths of the grid's columns as the user left them (the client's own text), one entry per grid.</summary>
        public void SetColumnWidthOfGrid(string sid, string widths, ColumnWidthType gridType)
        {
            var profile = Profile(sid, true);
            var all = string.IsNullOrEmpty(profile.grid_column_widths) ? new Dictionary<string, string>()
                : JsonConvert.DeserializeObject<Dictionary<string, string>>(profile.grid_column_widths);
            all[((int)gridType).ToString()] = widths;
            profile.grid_column_widths = JsonConvert.SerializeObject(all);
        }

        public string GetManageSortBy(string sid) { var p = Profile(sid, false); return p == null ? null : p.manage_sortby; }

        public void SetManageSortBy(string sid, string sortby) { Profile(sid, true).manage_sortby = sortby; }

        /// <summary>Records how the user groups the tasks of the My Tasks page.</summary>
        public void SetMyTaskGroupBy(string sid, string groupBy) { Profile(sid, true).mytask_groupby = groupBy; }

        private Dictionary<string, string> Hashes(cf_user_profile profile)
        {
            return profile == null || string.IsNullOrEmpty(profile.hash_json) ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(profile.hash_json);
        }

        /// <summary>The page state (location hash) the user left the page in.</summary>
        public string GetHash(string sid, string pagename)
        {
            string hash;
            return Hashes(Profile(sid, false)).TryGetValue(pagename, out hash) ? hash : null;
        }

        public void SetHash(string sid, string pagename, string hash)
        {
            var profile = Profile(sid, true);
            var hashes = Hashes(profile);
            hashes[pagename] = hash;
            profile.hash_json = JsonConvert.SerializeObject(hashes);
        }

        /// <summary>The time zone of this server.</summary>
        public string GetServerTimeZone() { return TimeZoneInfo.Local.Id; }

        // The sign-in calls it to set the user's time zone: one not chosen yet is the server's.
        public string TryGetTimeZoneBySID(string sid) { var p = Profile(sid, true); return p.time_zone ?? (p.time_zone = GetServerTimeZone()); }

        public string TryGetTimeZoneDisplayNameBySID(string sid)
        {
            var id = TryGetTimeZoneBySID(sid);
            if (id == null)
            {
                return null;
            }
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id).DisplayName;
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
        }

        public void AddTimeZoneBySID(string sid, string tz) { Profile(sid, true).time_zone = tz; }

        public void SetSplitReportNotification(IEntityContext appContext, string sid, bool showSplitReportNotification)
        {
            new UserRepository(appContext).Profile(sid, true).show_split_report_notification = showSplitReportNotification;
        }

        /// <summary>
        /// Whether the user is to be told about split reports: the user's own setting, else that of a group of the
        /// user (the groups given, or all the user's groups when none are), else yes.
        /// </summary>
        public bool GetSplitReportNotification(IEntityContext appContext, string sid, IEnumerable<int> groupIds)
        {
            var repo = new UserRepository(appContext);
            var profile = repo.Profile(sid, false);
            if (profile != null && profile.show_split_report_notification.HasValue)
            {
                return profile.show_split_report_notification.Value;
            }
            var groups = (groupIds ?? repo.All.Where(u => u.sid == sid).SelectMany(u => u.cf_usergroups).Select(g => g.group_id).ToList()).ToList();
            var groupSids = repo.Context.cf_usergroups.Where(g => groups.Contains(g.group_id)).Select(g => g.sid);
            var groupSetting = repo.Context.cf_user_profile.Where(p => groupSids.Contains(p.sid) && p.show_split_report_notification.HasValue)
                .Select(p => p.show_split_report_notification).FirstOrDefault();
            return groupSetting ?? true;
        }

        /// <summary>The latest snapshot with that e-mail address of a user asked to act on the task.</summary>
        public cf_user_snapshot GetNormalUserByEmailAndResumeId(string email, string resumeId)
        {
            return Context.cf_bp_worker_instnc_to_resume.Where(r => r.resume_id == resumeId)
                .SelectMany(r => r.cf_bp_instance_approvers)
                .Select(a => a.cf_user_snapshot)
                .Where(s => s != null && s.email == email)
                .OrderByDescending(s => s.id)
                .FirstOrDefault();
        }

        public cf_user_snapshot GetLatestSnapshot(cf_users user) { return base.GetLatestSnapshot(user); }

        public cf_user_snapshot GetSnapshotByUserId(int userId) { return Context.cf_user_snapshot.Where(s => s.user_id == userId).OrderByDescending(s => s.id).FirstOrDefault(); }

        public string GetUsernameByUserSnapShotId(int snapshot_id) { return Context.cf_user_snapshot.Where(s => s.id == snapshot_id).Select(s => s.username).FirstOrDefault(); }

        public List<int> GetSnapshotListBySearchName(string searchFilter)
        {
            return Context.cf_user_snapshot.Where(s => s.username.Contains(searchFilter) || s.email.Contains(searchFilter) || s.displayname.Contains(searchFilter))
                .Select(s => s.id).ToList();
        }

        /// <summary>An account as the account lists show it (the view's row made from the user).</summary>
        private static cf_v_user_group_in_role ToAccount(cf_users u, int tenantId, int? roleId)
        {
            var mapping = u.cf_tenant_user_mapping.FirstOrDefault(m => m.tenant_id == tenantId);
            bool participant = ParticipantTypes.Contains(u.is_domainaccount);
            return new cf_v_user_group_in_role
            {
                UniqueId = mapping == null ? 0 : mapping.cf_tenant_user_id,
                Id = u.user_id,
                Name = u.username,
                IsGroup = false,
                IsWinAccount = WindowsTypes.Contains(u.is_domainaccount),
                IsLDAP = LdapTypes.Contains(u.is_domainaccount),
                IsParticipant = participant,
                RoleId = roleId ?? (participant ? PARTICIPANT_ROLE : (mapping != null && mapping.cf_roles != null ? mapping.cf_roles.role_id : 0)),
                Sid = u.sid,
                RDN = u.displayname ?? "",
                IsActivated = u.is_activated == 1,
                Email = u.email,
                CanBeDelete = u.is_domainaccount == LF_PARTICIPANT || (u.is_domainaccount == 4 && u.distinguished_name == null)
            };
        }

        public List<cf_v_user_group_in_role> GetAllNamedUsers(int tid)
        {
            return Accounts(GetAllNamedUsers().Where(u => u.cf_tenant_user_mapping.Any(m => m.tenant_id == tid)), tid);
        }

        public List<cf_v_user_group_in_role> GetNamedAccounts()
        {
            return Accounts(GetAllNamedUsers(), 0);
        }

        /// <summary>The participants and LDAP accounts (users), as the account lists show them.</summary>
        public List<cf_v_user_group_in_role> GetLDAPAndParticipantAccounts()
        {
            return Accounts(All.Where(u => ParticipantTypes.Contains(u.is_domainaccount) || LdapTypes.Contains(u.is_domainaccount)), 0);
        }

        /// <summary>The users as accounts with their role in the tenant (their roles read with them).</summary>
        private List<cf_v_user_group_in_role> Accounts(IQueryable<cf_users> users, int tenantId)
        {
            return users.Include(u => u.cf_tenant_user_mapping.Select(m => m.cf_roles)).ToList().Select(u => ToAccount(u, tenantId, null)).ToList();
        }

        /// <summary>The users who hold a system role in the tenant.</summary>
        public List<cf_v_user_group_in_role> GetSystemAuthorizedUsers(int tenantId = 0)
        {
            return Accounts(All.Where(u => u.cf_tenant_user_mapping.Any(m => m.tenant_id == tenantId && m.cf_roles != null)), tenantId);
        }

        /// <summary>The groups that hold a role on the business process (option 1: Forms groups only, not Windows ones).</summary>
        public List<cf_v_user_group_in_role> GetAuthorizedGroups(int bpid, int option = 0)
        {
            var rows = Context.cf_usergroups_in_role.Where(r => r.bizprocess_applied == bpid && r.role_id != null && r.role_id != 0)
                .Select(r => new { r.group_id, r.role_id, r.cf_usergroups }).ToList();
            return rows.Where(r => option != 1 || r.cf_usergroups.group_type != "W")
                .Select(r => new cf_v_user_group_in_role
                {
                    UniqueId = r.group_id,
                    Id = r.group_id,
                    Name = r.cf_usergroups.full_group_name,
                    RDN = r.cf_usergroups.friendly_name ?? "",
                    Sid = r.cf_usergroups.sid,
                    IsGroup = true,
                    IsParticipant = r.cf_usergroups.group_type == "A",
                    IsActivated = r.cf_usergroups.is_activated == 1,
                    RoleId = r.role_id ?? 0
                }).ToList();
        }

        public List<cf_v_user_group_in_role> GetAuthorizedUsers(int bpid, int tenantId, int option)
        {
            var roles = Context.cf_users_in_role.Where(r => r.bizprocess_applied == bpid && r.role_id != 0)
                .Select(r => new { r.user_id, r.role_id }).ToList();
            var users = All.Where(GetAuthorizedUsersExpression(bpid, tenantId, option)).Include(u => u.cf_tenant_user_mapping).ToList();
            return users.Select(u => ToAccount(u, tenantId, roles.Where(r => r.user_id == u.user_id).Select(r => (int?)r.role_id).FirstOrDefault())).ToList();
        }

        /// <summary>The users of the tenant who hold a role on the business process (option 1: not Windows accounts).</summary>
        public Expression<Func<cf_users, bool>> GetAuthorizedUsersExpression(int bpid, int tenantId, int option)
        {
            var inRole = Context.cf_users_in_role.Where(r => r.bizprocess_applied == bpid && r.role_id != 0).Select(r => r.user_id);
            return u => inRole.Contains(u.user_id) && u.cf_tenant_user_mapping.Any(m => m.tenant_id == tenantId)
                && (option != 1 || !WindowsTypes.Contains(u.is_domainaccount));
        }

        private Dictionary<string, List<string>> TaskColumns(cf_user_profile profile)
        {
            return profile == null || string.IsNullOrEmpty(profile.task_shown_columns) ? new Dictionary<string, List<string>>()
                : JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(profile.task_shown_columns);
        }

        /// <summary>The columns the user shows in the task list of the business process.</summary>
        public List<string> GetTaskShownColumns(string sid, int bpId)
        {
            List<string> columns;
            return TaskColumns(Profile(sid, false)).TryGetValue(bpId.ToString(), out columns) ? columns : new List<string>();
        }

        public void SetTaskShownColumns(string sid, int bpId, List<string> columns)
        {
            var profile = Profile(sid, true);
            var all = TaskColumns(profile);
            all[bpId.ToString()] = columns;
            profile.task_shown_columns = JsonConvert.SerializeObject(all);
        }

        /// <summary>The columns the user shows in the own task list.</summary>
        public List<string> GetUserTaskShownColumns(string sid)
        {
            var profile = Profile(sid, false);
            return profile == null || string.IsNullOrEmpty(profile.user_task_shown_columns) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(profile.user_task_shown_columns);
        }

        public void SetUserTaskShownColumns(string sid, List<string> columns) { Profile(sid, true).user_task_shown_columns = JsonConvert.SerializeObject(columns); }

        private Dictionary<int, List<string>> DashboardSettings(cf_user_profile profile)
        {
            return profile == null || string.IsNullOrEmpty(profile.dashboard_settings) ? new Dictionary<int, List<string>>()
                : JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(profile.dashboard_settings);
        }

        /// <summary>Adds a setting of the user for the dashboard.</summary>
        public void SetDashboardSetting(int userId, int dashId, string settings)
        {
            var profile = Profile(GetSIDByUserId(userId), true);
            var all = DashboardSettings(profile);
            List<string> list;
            if (!all.TryGetValue(dashId, out list))
            {
                all[dashId] = list = new List<string>();
            }
            list.Add(settings);
            profile.dashboard_settings = JsonConvert.SerializeObject(all);
        }

        public List<string> GetDashboardSetting(int userId, int dashId)
        {
            var sid = GetSIDByUserId(userId);
            List<string> list;
            return sid != null && DashboardSettings(Profile(sid, false)).TryGetValue(dashId, out list) ? list : new List<string>();
        }
    }
}
