using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels.EntityViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>
    /// Memoize variants may return cached results, so they can be stale within their cache
    /// lifetime.
    /// </summary>
    public interface IUserRepository : IEntityRepository<cf_users>, IDisposable
    {
        /// <summary>
        /// Determines whether row-record of cf_users exists or not with specified filter.
        /// </summary>
        /// <param name="condition">The filter.</param>
        /// <returns>
        ///   <c>true</c> if [exist single user] [the specified condition]; otherwise, <c>false</c>.
        /// </returns>
        bool ExistSingleUser(Expression<Func<cf_users, bool>> condition);

        /// <summary>
        /// Overload that also takes a userId alongside the user name.
        /// </summary>
        bool ActiveParticipantIsExisted(string userName, int userId);

        bool ActiveParticipantIsExisted(string userName);

        /// <summary>
        /// Returns an in-memory collection, while the IQueryable members below defer execution
        /// until enumerated.
        /// </summary>
        ICollection<cf_users> GetUsersByFilter(Expression<Func<cf_users, bool>> filter);

        cf_users GetSingleUser(Expression<Func<cf_users, bool>> condition);

        cf_users GetSingleFormsAgent();

        cf_users GetSingleDummyUser();

        int GetUserIdBySid(string sid);

        cf_users GetFirstSysAdminUser();

        cf_users GetHostedUser(string email);

        cf_users GetActiveUserByName(string fullUsername);

        cf_usergroups GetSingleUsergroupBySId(string sid);

        /// <summary>
        /// Preloading defaults to UserPreLoading.None when the caller omits it.
        /// </summary>
        cf_users GetSingleUserBySid(string sid, UserPreLoading userPreLoadingMode = UserPreLoading.None);

        /// <summary>
        /// Memoized form with the same default preloading mode; repeated sids may return a cached
        /// user.
        /// </summary>
        cf_users GetSingleUserBySidMemoize(string sid, UserPreLoading userPreLoadingMode = UserPreLoading.None);

        cf_users GetSingleUserById(int id);

        /// <summary>
        /// Memoized counterpart of GetSingleUserById.
        /// </summary>
        cf_users GetSingleUserByIdMemoize(int id);

        /// <summary>
        /// Nullable result; callers must handle null.
        /// </summary>
        UserType? GetDomainAccountTypeBySId(string sid);

        IEnumerable<cf_users> GetNormalUserByName(string fullUsername);

        cf_users GetNormalUserByEmail(string email);

        cf_users GetLfAdmin();

        string[] GetSIDListOfExistingAccount(string[] allSIDList);

        bool ExistHostedUser(string email);

        bool ExistHostedUser(string sid, string email);

        bool IsParticipantUser(string sid);

        /// <summary>
        /// Determines type of user by user name
        /// </summary>
        /// <param name="name">Full user name</param>
        /// <returns>Returns a type of user which value is in forms.UserType</returns>
        UserType GetUserType(string name);

        cf_users GetActiveUser(string name);

        bool ExistParticipantUser(string sid, string name);

        IEnumerable<cf_users> GetUsersBySID(string[] sidList);

        cf_users GetUserBySID(string sid);

        string GetSIDByUserId(int id);

        /// <summary>
        /// Names are also reported back through invalidNameList, which is always assigned because
        /// it is an out parameter.
        /// </summary>
        IEnumerable<cf_users> GetUsersByFullName(string[] fullNameList, out string[] invalidNameList);

        IEnumerable<string> GetUserNameBySID(string[] sidList);

        IEnumerable<string> GetGroupNameBySID(string[] sidList);

        string GetSIDByUserName(string name);

        string GetEmailByUserName(string name);

        /// <summary>
        /// Determines whether a user exists in FormsRepository by the specified identifier.
        /// </summary>
        /// <param name="userSID">The user identifier.</param>
        /// <returns>
        ///   <c>True</c> if [is user existing in database] [the specified user identifier]; otherwise <c>false</c>.
        /// </returns>
        bool IsUserExistingInDb(string userSID);

        IQueryable<cf_v_signup_user_in_role> GetActivatedSignUpUsers(int tenantId);

        /// <summary>
        /// Filters by tenant and authentication type together.
        /// </summary>
        IQueryable<cf_users> GetActiveUsersByTenantId(int tenantId, FormsAuthenticationType authenticationType);

        int GetActiveParticipantsCount();

        /// <summary>
        /// Overloaded by GetAllNamedUsers(int tid), which returns a materialized List of role view
        /// rows instead of a deferred query of users.
        /// </summary>
        IQueryable<cf_users> GetAllNamedUsers();

        IQueryable<cf_users> GetAllLfNamedUsers();

        IQueryable<cf_users> GetAllWinNamedUsers();

        IQueryable<cf_users> GetAllLDAPUsers();

        IQueryable<cf_users> GetAllHostedUsers();

        IQueryable<cf_users> GetAllLfNamedAndLDAPUsers();

        IQueryable<cf_users> GetAllActivedParticipantAndLDAPUsers();

        /// <summary>
        /// The overload below also takes a bp id and returns a form role name through its out
        /// parameter.
        /// </summary>
        int GetUserRoleId(int userId);

        /// <summary>
        /// return role of user. 
        /// out string roleName means form role name user will be revoked from.
        /// </summary>
        int GetUserRoleId(int userId, int bpId, out string roleName);

        /// <summary>
        /// The expression form below lets callers compose the same filter into their own queries;
        /// both take the same tenant and authentication type arguments.
        /// </summary>
        IQueryable<cf_users> GetActiveLFUsersByTenantId(int tenantId, FormsAuthenticationType authenticationType);
        /// <summary>
        /// Returns the predicate rather than results, so it can be combined with other LINQ
        /// conditions before execution.
        /// </summary>
        Expression<Func<cf_users, bool>> GetActiveLFUsersByTenantIdExpression(int tenantId, FormsAuthenticationType authenticationType);

        /// <summary>
        /// Each value is paired with its own editable flag, and all seven arguments are positional,
        /// so their order matters.
        /// </summary>
        void UpdateUserBySid(string sid, string fullName, bool fullNameEditable, string friendlyName, bool friendlyNameEditable, string emailAddr, bool emailAddrEditable);

        IEnumerable<cf_user_snapshot> GetSnapshotsBySid(string sid);

        /// <summary>
        /// The caller supplies the salt alongside the password.
        /// </summary>
        void ResetPassword(string sid, string password, string salt);

        Dictionary<string, string> GetUserEmailsByFullName(string[] fullNameList);

        cf_users TryToMatchUser(string sid, string fullname);

        cf_users GetAnonymousUser();

        string GetEmailByUID(int UID);
        /// <summary>
        /// Memoized counterpart of GetEmailByUID.
        /// </summary>
        string GetEmailByUIDMemoize(int UID);

        /// <summary>
        /// Overloaded by sid or by a cf_users instance.
        /// </summary>
        IEnumerable<cf_form_submissions> GetDrafts(string sid);

        IEnumerable<cf_form_submissions> GetDrafts(cf_users u);

        void UpdateAvatar(string sid, string uniqueIdentifier);

        string GetOldSidFromLfdsSid(string LfdsSid);

        void DisableAllRepositoryUsers();

        cf_user_profile GetUserProfileSettings(int userId);

        /// <summary>
        /// Overloaded by user id or by sid.
        /// </summary>
        cf_user_profile GetUserProfileSettings(string sid);

        List<int> GetFavList(string sid);

        List<int> GetFavViewList(string sid);

        int GetShowPaletteOfProcessModeler(string sid);

        void SetShowPaletteOfProcessModeler(string sid, int showPalette);

        void UpdateFavViewStatus(string sid, string viewId, ActionForFavoriteStatus action);

        /// <summary>
        /// Widths are passed as one string, and gridType selects which grid they apply to.
        /// </summary>
        void SetColumnWidthOfGrid(string sid, string widths, ColumnWidthType gridType);

        string GetManageSortBy(string sid);

        void SetManageSortBy(string sid, string sortby);

        void SetMyTaskGroupBy(string sid, string groupBy);

        string GetHash(string sid, string pagename);

        void SetHash(string sid, string pagename, string hash);

        string GetServerTimeZone();

        /// <summary>
        /// Try to get user's time zone by user's system ID.
        /// </summary>
        /// <param name="sid">user's system ID</param>
        /// <returns>Timezone string / null</returns>
        string TryGetTimeZoneBySID(string sid);

        /// <summary>
        /// Try to get user's time zone Display Name by user's system ID.
        /// </summary>
        /// <param name="sid">user's system ID</param>
        /// <returns>Timezone string / null</returns>
        string TryGetTimeZoneDisplayNameBySID(string sid);

        /// <summary>
        /// Add user timezone settings or update if the user exists in the database.
        /// </summary>
        /// <param name="sid">user's system ID</param>
        /// <param name="tz">user's timezone string</param>
        void AddTimeZoneBySID(string sid, string tz);

        /// <summary>
        /// Set split report notification setting of user.
        /// </summary>
        /// <param name="appContext"></param>
        /// <param name="sid"></param>
        /// <param name="showSplitReportNotification"></param>
        void SetSplitReportNotification(IEntityContext appContext, string sid, bool showSplitReportNotification);

        /// <summary>
        /// Get split report notification setting of user.
        /// If groupIds is null, it will get the list of group ids of user and get the value
        /// </summary>
        /// <param name="appContext"></param>
        /// <param name="sid"></param>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        bool GetSplitReportNotification(IEntityContext appContext, string sid, IEnumerable<int> groupIds);

        /// <summary>
        /// Returns a snapshot rather than a cf_users row.
        /// </summary>
        cf_user_snapshot GetNormalUserByEmailAndResumeId(string email, string resumeId);

        cf_user_snapshot GetLatestSnapshot(cf_users user);

        cf_user_snapshot GetSnapshotByUserId(int userId);

        string GetUsernameByUserSnapShotId(int snapshot_id);

        /// <summary>
        /// Searches the snapshots by username and email
        /// </summary>
        /// <param name="searchFilter">Search string to search with</param>
        /// <returns>List of snapshot ids that match the search</returns>
        List<int> GetSnapshotListBySearchName(string searchFilter);

        /// <summary>
        /// Get all named users with roles (cf_v_user_group_in_role) in a tenant
        /// </summary>
        /// <returns></returns>
        List<cf_v_user_group_in_role> GetAllNamedUsers(int tid);

        /// <summary>
        /// Get all named users (involves all tenants) with roles (cf_v_user_group_in_role)
        /// </summary>
        /// <returns></returns>
        List<cf_v_user_group_in_role> GetNamedAccounts();

        /// <summary>
        /// Gets the system authorized users
        /// </summary>
        /// <returns></returns>
        List<cf_v_user_group_in_role> GetSystemAuthorizedUsers(int tenantId = 0);

        /// <summary>
        /// Gets the specific BP's authorized groups
        /// </summary>
        /// <param name="bpid"></param>
        /// <returns></returns>
        List<cf_v_user_group_in_role> GetAuthorizedGroups(int bpid, int option = 0);

        /// <summary>
        /// option is required here, while GetAuthorizedGroups defaults it to 0.
        /// </summary>
        List<cf_v_user_group_in_role> GetAuthorizedUsers(int bpid, int tenantId, int option);

        /// <summary>
        /// Expression form of GetAuthorizedUsers with the same arguments, for composing into other
        /// queries.
        /// </summary>
        Expression<Func<cf_users, bool>> GetAuthorizedUsersExpression(int bpid, int tenantId, int option);

        /// <summary>
        /// Get task list shown columns
        /// </summary>
        /// <param name="sid"></param>
        List<String> GetTaskShownColumns(string sid, int bpId);

        /// <summary>
        /// Columns are stored per sid and bp id; the user-level setters below take only a sid.
        /// </summary>
        void SetTaskShownColumns(string sid, int bpId, List<String> columns);

        List<String> GetUserTaskShownColumns(string sid);

        void SetUserTaskShownColumns(string sid, List<String> columns);

        /// <summary>
        /// Keyed by user id and dashboard id.
        /// </summary>
        void SetDashboardSetting(int userId, int dashId, String settings);

        List<String> GetDashboardSetting(int userId, int dashId);
    }
}
