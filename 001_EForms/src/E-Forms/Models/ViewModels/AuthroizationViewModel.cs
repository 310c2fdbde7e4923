/*
 * View model behind the participant and security-settings pages: it creates, imports, edits,
 * activates, deactivates and deletes registered participants, and loads and saves which users and
 * groups hold which roles. When BusinessProcessId is -1 the role code works on tenant user and
 * group mappings; otherwise it works on per-process role rows. Each mutating method leaves its
 * outcome in Status, hasError and msg, and records touched SIDs in AccountsJustAdded or
 * AccountsJustChanged. A later load call such as GetAllNamedUsers then runs
 * ProcessAccountInRoleList, which uses those SID lists to flag or reorder the accounts shown.
 * Activation and bulk add hold MaxParticipantsLock and count active participants against
 * MaxParticipants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Web;
using E_Forms.Classes;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.CommonUtils.IdentityClient;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.Models.ViewModels
{
    public class AuthorizationViewModel : AuthorizationBaseModel
    {
        /// <summary>
        /// SIDs saved this request whose role rows are new; ProcessAccountInRoleList moves the
        /// matching accounts to the top of AccountsInRole.
        /// </summary>
        List<string> accountsJustAdded = new List<string>();
        /// <summary>
        /// SIDs touched this request by activation, role save or participant creation;
        /// ProcessAccountInRoleList flags the matching accounts. Callers of the add paths check
        /// Contains first so each SID is listed once.
        /// </summary>
        List<string> accountsJustChanged = new List<string>();
        /// <summary>
        /// Number of participants created by the last ImportParticipants call; reset to 0 at the
        /// start of each call.
        /// </summary>
        private int participantsImportCount = 0;
        /// <summary>
        /// Active participant total used by the license properties. Only GetLDAPAndParticipantUsers
        /// sets it, so it stays 0 after any other load.
        /// </summary>
        private int activedParticipantsCount = 0;
        /// <summary>
        /// Accounts EnableParticipants could not activate because the license limit was reached;
        /// reset at the start of each activation pass.
        /// </summary>
        private int igoredParticipantsCount = 0;
        private int totalNumberOfAccounts = 0;
        /// <summary>
        /// Set by any operation that hits a duplicate or an exception; nothing in this class clears
        /// it again after the constructor.
        /// </summary>
        private bool hasError = false;
        /// <summary>
        /// Text shown to the user for the last outcome; starts as the all-saved message and is
        /// overwritten by each operation that reports something.
        /// </summary>
        private string msg = string.Empty;

        /// <summary>
        /// Both repositories are read from the current app context when the instance is built, not
        /// on each use.
        /// </summary>
        private ITenantRepository TenantRepository = Infrastructure.FormsAppContext.Current.TenantRepository;
        private IOptionRepository OptionRepository = Infrastructure.FormsAppContext.Current.OptionRepository;

        #region constructors

        /// <summary>
        /// Every other constructor chains here, so each instance starts as succeeded with no error
        /// and the all-saved message.
        /// </summary>
        public AuthorizationViewModel()
            : base("authorization")
        {
            Status = ModelStatus.Succeeded;
            hasError = false;
            msg = FormsResource.Properties.Resources.STR_ALL_CHANGES_SAVED;
        }

        /// <summary>
        /// Constructor of AuthorizationViewModel for programs with businessprocessIds
        /// </summary>
        /// <param name="businessProcessId"></param>
        public AuthorizationViewModel(int businessProcessId)
            : this()
        {
            BusinessProcessId = businessProcessId;
        }

        /// <summary>
        /// Chains through the business-process constructor, so both the process id and the tenant
        /// id are set; the tenant id is appended to SIDs when role caches are marked dirty.
        /// </summary>
        public AuthorizationViewModel(int businessProcessId, int tenantId)
            : this(businessProcessId)
        {
            TenantId = tenantId;
        }

        /// <summary>
        /// Constructor of AuthorizationViewModel with the accounts in role
        /// </summary>
        /// <param name="accountsInRole"></param>
        public AuthorizationViewModel(int businessProcessId, List<cf_v_user_group_in_role> accountsInRole)
            : this(businessProcessId)
        {
            AccountsInRole = accountsInRole;
        }

        #endregion

        #region Accounts

        public int ParticipantsImportCount
        {
            get
            {
                return participantsImportCount;
            }
        }

        /// <summary>
        /// With LFDS enabled only the active count is formatted in; otherwise the text also carries
        /// MaxParticipants, e.g. 7 active of 10.
        /// </summary>
        public string ParticipantLicInfo
        {
            get
            {
                if (IsLFDSEnabled)
                {
                    return string.Format(
                            FormsResource.Properties.Resources.STR_PARTICIPANT_LICENSE_INFO_LFDS,
                            activedParticipantsCount
                        );
                }
                else
                {
                    return string.Format(
                            FormsResource.Properties.Resources.STR_PARTICIPANT_LICENSE_INFO,
                            activedParticipantsCount,
                            MaxParticipants
                        );
                }
            }
        }

        /// <summary>
        /// Strictly greater than the limit: with MaxParticipants 10, exactly 10 active gives false
        /// and 11 gives true. Always false when LFDS is enabled.
        /// </summary>
        public bool HasLicenseError
        {
            get
            {
                if (IsLFDSEnabled)
                {
                    return false;
                }

                return activedParticipantsCount > MaxParticipants;
            }
        }

        public bool HasError
        {
            get
            {
                return hasError;
            }
        }

        public string Message
        {
            get
            {
                return msg;
            }
        }

        public int TenantId { get; set; }

        public ModelStatus Status { get; set; }
        
        public List<cf_v_user_group_in_role> AccountsInRole { get; set; }
        
        public int TotalNumberOfAccounts { get { return totalNumberOfAccounts; } }

        public List<cf_v_user_group_in_role> UserAccountsInRole { get; set; }

        public List<cf_v_user_group_in_role> GroupAccountsInRole { get; set; }

        public List<string> AccountsJustAdded
        {
            get { return accountsJustAdded; }
            set { accountsJustAdded = value; }
        }

        public List<cf_v_user_group_in_role> AccountsInRoleJustAdded { get; set; }

        public List<string> AccountsJustChanged
        {
            get { return accountsJustChanged; }
            set { accountsJustChanged = value; }
        }

        /// <summary>
        /// Queries the option repository on every read; the value is not cached.
        /// </summary>
        public bool IsLFDSEnabled
        {
            get
            {
                return OptionRepository.IsLFDSOneTimeEnabled();
            }
        }

        public bool IsLFDSMigrationAttempted
        {
            get
            {
                return OptionRepository.IsLFDSMigrationAttempted();
            }
        }

        public List<cf_v_user_group_in_role> AccountsInRoleJustChanged { get; set; }

        public List<cf_v_signup_user_in_role> SignUpAccountsInRole { get; set; }

        public string[] FormRolesArray { get; set; }
        
        /// <summary>
        /// Get user types list with the same order as accounts.
        /// Returns null for group accounts.
        /// </summary>
        /// <param name="accounts"></param>
        /// <returns></returns>
        public List<UserType?> GetUserTypesOfAccounts(List<cf_v_user_group_in_role> accounts)
        {
            List<UserType?> userTypes = new List<UserType?>();
            for (int i = 0; i < accounts.Count; i++) { 
                if (accounts[i].IsGroup)
                {
                    userTypes.Add(null);
                }
                else
                {
                    var user = cf_users.GetUserBySID(Infrastructure.FormsAppContext.Current, accounts[i].Sid);

                    // If the user is not exist in forms user table
                    if (user == null)
                    {
                        userTypes.Add(null);
                        continue;
                    }

                    userTypes.Add(user.user_type);
                }
            }
            return userTypes;
        }

        /// <summary>
        /// Only groups whose type matches the AD branch are expanded; for any other group the list
        /// comes back empty. Members are read from every configured LDAP profile, nested groups
        /// included, and each helper is disposed after use. A member SID is kept only once, and
        /// only when the user repository knows it as a FormsUser.
        /// </summary>
        private List<string> GetUserSidsViaGroupId(int groupId)
        {
            var ugSid = new List<string>();
            var group = cf_usergroups.GetGroupById(Infrastructure.FormsAppContext.Current, groupId);
            if (group.group_type == "A")//AD group
            {
                foreach (var ldapHelper in GetLdapProfileHelper.GetAll(Infrastructure.FormsAppContext.Current))
                {
                    using (ldapHelper)
                    {
                        foreach(var memeberSid in ldapHelper.GetMemeberSidsWithNesting(group.full_group_name))
                        {
                            if (!ugSid.Contains(memeberSid))
                            {
                                var user = _UserRepo.GetUserBySID(memeberSid);
                                if (user != null && user.UserType == UserType.FormsUser)
                                {
                                    ugSid.Add(user.sid);
                                }
                            }
                        }
                    }
                }
            }
            return ugSid;
        }

        /// <summary>
        /// Expands groups into their member users so activation can be counted per user. Plain user
        /// accounts pass through whatever their state. Group members are added only when their
        /// state differs from the target: with enable true only inactive members are taken, with
        /// enable false only active ones. The result is deduplicated with AccountIdentityComparer.
        /// </summary>
        private List<AccountIdentity> FilterToParitipantsWithoutGroup(List<AccountIdentity> accounts, bool enable)
        {
            List<AccountIdentity> result = new List<AccountIdentity>();

            foreach (var account in accounts)
            {
                if (!account.IsGroup)
                {
                    result.Add(account);
                }
                else
                {
                    var ugSids = GetUserSidsViaGroupId(account.Id);
                    foreach (var sid in ugSids)
                    {
                        var user = cf_users.GetUserBySID(Infrastructure.FormsAppContext.Current, sid);
                        if (user != null)
                        {
                            if ((user.is_activated == 1) != enable)
                            {
                                result.Add(new AccountIdentity { Id = user.user_id, IsGroup = false });
                            }
                        }
                    }
                }
            }

            return new List<AccountIdentity>(result.Distinct(new AccountIdentityComparer()));
        }

        /// <summary>
        /// Holds the same lock as activation and bulk add so the active count cannot shift while it
        /// changes.
        /// </summary>
        private void DisableParticipants(List<AccountIdentity> accounts)
        {
            lock (MaxParticipantsLock)
            {
                // Copy taken before filtering, because filtering replaces group entries with their
                // members. The second loop still needs the original groups.
                var oriAccounts = new List<AccountIdentity>(accounts);

                // After this call every entry is a user, so the IsGroup check below always passes.
                accounts = FilterToParitipantsWithoutGroup(accounts, false);

                foreach (var accountId in accounts)
                {
                    if (!accountId.IsGroup)
                    {
                        var user = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, accountId.Id);
                        if (user != null)
                        {
                            // Changes are only tracked here; nothing is written until the Commit
                            // at the end of the lock.
                            user.is_activated = 0;
                            if (!AccountsJustChanged.Contains(user.sid))
                            {
                                AccountsJustChanged.Add(user.sid);
                            }
                            //set dirty bit to check of group permission
                            string sidAndTenant = user.sid + Convert.ToString(TenantId);
                            LfFormsRoles.Current.SetDirty(sidAndTenant);
                        }
                    }
                }
                foreach (var account in oriAccounts)
                {
                    if (account.IsGroup)
                    {
                        var group = cf_usergroups.GetGroupById(Infrastructure.FormsAppContext.Current, account.Id);
                        if (group != null)
                        {
                            // A group change may affect any member, so the whole cache is marked
                            // dirty rather than one key.
                            LfFormsRoles.Current.SetDirty(null);
                        }
                    }
                }
                Infrastructure.FormsAppContext.Current.Commit();
            }
        }

        /// <summary>
        /// Activates users up to the license limit. Groups are first expanded to their inactive
        /// members. Names that clash with an already active user, or with one taken earlier in the
        /// same batch, are dropped and reported as duplicates.
        /// </summary>
        private void EnableParticipants(List<AccountIdentity> accounts)
        {
            lock (MaxParticipantsLock)
            {
                var usedNameList = new List<string>();

                accounts = FilterToParitipantsWithoutGroup(accounts, true);

                // Count after filtering, i.e. the number of users the caller effectively asked to
                // activate; compared below to detect dropped duplicates and to choose the message.
                int importAccountCnt = accounts.Count;
                var uniqueAccounts = new List<AccountIdentityWithName>(importAccountCnt);
                foreach (var accountId in accounts)
                {
                    var user = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, accountId.Id);
                    if (user != null)
                    {
                        string userName = user.username;
                        bool hasDupName = false;

                        // check whether there is already user with the same name exist
                        if (cf_users.GetActiveUserByName(Infrastructure.FormsAppContext.Current, user.username) != null || usedNameList.Contains(user.username))
                        {
                            hasDupName = true;
                        }

                        if (hasDupName == false)
                        {
                            AccountIdentityWithName uniqueAccount = new AccountIdentityWithName { Id = accountId.Id, IsGroup = accountId.IsGroup, Name = userName };
                            // Contains uses the IEquatable implementation below: same Id, same
                            // group flag and a case-insensitive name match.
                            if (!uniqueAccounts.Contains(uniqueAccount))
                            {
                                uniqueAccounts.Add(uniqueAccount);
                                // add the used user name
                                if (user != null)
                                {
                                    usedNameList.Add(user.username);
                                }
                            }
                        }
                    }
                }

                // Any difference means at least one name was dropped. The warning is logged and
                // its message shown, and the license message below is then skipped because
                // hasError is set.
                if (uniqueAccounts.Count != importAccountCnt)
                {
                    Status = ModelStatus.Duplicated;
                    hasError = true;
                    var duplicateAccountException = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Users_UserDuplicatedWhenEnable);
                    msg = duplicateAccountException.Message;
                    FormsLoggingService.Current.HandleWarning(Infrastructure.FormsAppContext.Current, duplicateAccountException);
                }

                igoredParticipantsCount = 0;
                // Counted once and incremented locally, so the limit check below reflects
                // activations made earlier in this loop.
                int activedNum = cf_users.GetActiveParticipantsCount(Infrastructure.FormsAppContext.Current);
                foreach (var account in uniqueAccounts)
                {
                    var user = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, account.Id);

                    if (user != null && user.is_activated != 1)
                    {
                        // Example: MaxParticipants 10, 9 already active and 3 unique inactive
                        // users. The first becomes active (count 10) and the other two are
                        // ignored, so igoredParticipantsCount is 2.
                        if (activedNum < ViewModels.BaseViewModel.MaxParticipants)
                        {
                            user.is_activated = 1;
                            activedNum++;
                            if (!AccountsJustChanged.Contains(user.sid))
                            {
                                AccountsJustChanged.Add(user.sid);
                            }
                        }
                        else
                        {
                            igoredParticipantsCount++;
                        }
                    }
                }

                if (!hasError && igoredParticipantsCount > 0)
                {
                    Status = ModelStatus.LicLimited;
                    // Message choice: a single requested user gets the one-change text; all
                    // ignored gets the all-ignored text; otherwise the count is formatted in. In
                    // the example above, 2 ignored of 3 gives the some-ignored text with 2.
                    if (accounts.Count == 1)
                    {
                        msg = FormsResource.Properties.Resources.WRN_LIC_CHANGE_IGNORED;
                    }
                    else if (igoredParticipantsCount == importAccountCnt)
                    {
                        msg = FormsResource.Properties.Resources.WRN_LIC_ALL_CHANGES_IGNORED;
                    }
                    else
                    {
                        msg = string.Format(FormsResource.Properties.Resources.WRN_LIC_SOME_CHANGES_IGNORED, igoredParticipantsCount);
                    }
                }
                Infrastructure.FormsAppContext.Current.Commit();
            }
        }

        /// <summary>
        /// Used only for duplicate checks in EnableParticipants; equality compares Id, IsGroup and
        /// the name case-insensitively.
        /// </summary>
        private class AccountIdentityWithName : AccountIdentity, IEquatable<AccountIdentityWithName>
        {
            public string Name { get; set; }

            public bool Equals(AccountIdentityWithName other)
            {
                if (other == null)
                {
                    return false;
                }

                return IsGroup == other.IsGroup &&
                    Id == other.Id &&
                    string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Public entry point; the flag selects between the private activate and deactivate paths,
        /// both of which commit before returning.
        /// </summary>
        public void EnableParticipants(List<AccountIdentity> accounts, bool enabled)
        {
            if (enabled)
            {
                EnableParticipants(accounts);
            }
            else
            {
                DisableParticipants(accounts);
            }
        }

        /// <summary>
        /// Creates registered participants for every account whose name is not already an active
        /// participant and not repeated earlier in the batch (case-insensitive). It returns the
        /// accounts that were created.
        /// </summary>
        public List<cf_v_user_group_in_role> AddParticipants(List<cf_v_user_group_in_role> accounts)
        {
            lock (MaxParticipantsLock)
            {
                List<cf_v_user_group_in_role> uniqueList = new List<cf_v_user_group_in_role>(accounts.Count);

                foreach (var account in accounts)
                {
                    bool isDuplicate = false;
                    // An existing active participant with this name makes the account a duplicate,
                    // and the batch scan below is skipped.
                    if (cf_users.ActiveParticipantIsExisted(Infrastructure.FormsAppContext.Current, account.Name))
                    {
                        isDuplicate = true;
                    }
                    if (!isDuplicate)
                    {
                        // The scan does not stop at the first match; the flag only goes from false
                        // to true.
                        foreach(var uniqueParticipant in uniqueList)
                        {
                            if (string.Equals(uniqueParticipant.Name, account.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                isDuplicate = true;
                            }
                        }
                    }
                    if (!isDuplicate)
                    {
                        uniqueList.Add(account);
                    }
                }

                // Same duplicate reporting as in EnableParticipants, with the import error code.
                if (uniqueList.Count != accounts.Count)
                {
                    Status = ModelStatus.Duplicated;
                    hasError = true;
                    var duplicateAccountException = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Users_UserDuplicatedWhenImport);
                    msg = duplicateAccountException.Message;
                    FormsLoggingService.Current.HandleWarning(Infrastructure.FormsAppContext.Current, duplicateAccountException);
                }

                var defaultTenant = TenantRepository.GetDefaultTenant();
                var participantRole = cf_roles.GetParticipantRole(Infrastructure.FormsAppContext.Current);
                int activedNum = cf_users.GetActiveParticipantsCount(Infrastructure.FormsAppContext.Current);
                foreach (var account in uniqueList)
                {
                    // Accounts are created active while below the limit and inactive after it.
                    // activedNum is incremented either way, so once the limit is reached every
                    // later account is inactive. Example: limit 5, 4 active, 3 accounts gives
                    // active, inactive, inactive.
                    bool active = activedNum < MaxParticipants;
                    AddParticipant(account, defaultTenant, participantRole, active);
                    activedNum++;
                }
                Infrastructure.FormsAppContext.Current.Commit();
                return uniqueList;
            }
        }

        /// <summary>
        /// Import participants and return the account names which are not imported because of duplicated.
        /// </summary>
        /// <param name="accounts"></param>
        /// <returns></returns>
        public IList<string[]> ImportParticipants(List<cf_v_user_group_in_role> accounts)
        {
            participantsImportCount = 0;
            List<cf_v_user_group_in_role> uniqueList = new List<cf_v_user_group_in_role>(accounts.Count);

            List<string[]> duplicateList = new List<string[]>();

            foreach (var account in accounts)
            {
                bool isDuplicate = false;
                // Same duplicate rules as AddParticipants: an existing active participant, or the
                // same name earlier in this batch compared case-insensitively.
                if (cf_users.ActiveParticipantIsExisted(Infrastructure.FormsAppContext.Current, account.Name))
                {
                    isDuplicate = true;
                }
                if (!isDuplicate)
                {
                    foreach(var uniqueParticipant in uniqueList)
                    {
                        if (string.Equals(uniqueParticipant.Name, account.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            isDuplicate = true;
                        }
                    }
                }
                if (!isDuplicate)
                {
                    uniqueList.Add(account);
                }
                else
                {
                    duplicateList.Add(new string[] { account.Name, account.Email });
                }
            }

            var defaultTenant = TenantRepository.GetDefaultTenant();
            var participantRole = cf_roles.GetParticipantRole(Infrastructure.FormsAppContext.Current);

            foreach (var account in uniqueList)
            {
                AddParticipant(account, defaultTenant, participantRole, false);
                // Counts only created participants; duplicates are not counted here.
                participantsImportCount++;
            }
            Infrastructure.FormsAppContext.Current.Commit();

            return duplicateList;
        }

        /// <summary>
        /// Nothing happens when the id matches no user. An empty name throws before any change is
        /// made.
        /// </summary>
        public void EditParticipant(cf_v_user_group_in_role account)
        {
            var participant = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, account.Id);

            if (participant != null)
            {
                if (string.IsNullOrEmpty(account.Name))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Users_InvalidUserName);
                }

                // The duplicate-name check runs only for an active participant, and the account's
                // own id is passed along with the name. On a clash the edit is abandoned with a
                // duplicate status and nothing is saved.
                if (participant.is_activated == 1 && cf_users.ActiveParticipantIsExisted(Infrastructure.FormsAppContext.Current, account.Name, account.Id))
                {
                    Status = ModelStatus.Duplicated;
                    hasError = true;
                    msg = FormsResource.Properties.Resources.WRN_EDIT_PARTICIPANT_EXISTED;
                    return;
                }

                // The stored value is the encrypted password. If the client sends that same value
                // back, the password is left alone; any other value is treated as a new plain
                // password and encrypted with a fresh salt.
                if (account.Password != participant.password)
                {
                    string salt;
                    participant.password = LFEncryptionProvider.PasswordBasedEncrypt(account.Password, out salt);
                    participant.salt = salt;
                }

                participant.username = account.Name;
                participant.email = account.Email;
                participant.displayname = account.RDN;
                // The snapshot is refreshed after the fields change and before the commit, so it
                // reflects the edited values.
                participant.UpdateSnapshot();
                Infrastructure.FormsAppContext.Current.Commit();
            }
        }

        /// <summary>
        /// Deletes forms user or group.
        /// </summary>
        /// <param name="accounts"></param>
        public void DeleteParticipants(List<AccountIdentity> accounts, string currentUser)
        {
            int accountsCount = 0;
            foreach (var account in accounts)
            {
                try
                {
                    if (!account.IsGroup)
                    {
                        var user = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, account.Id);
                        if (user != null)
                        {
                            user.Remove(Infrastructure.FormsAppContext.Current);
                            accountsCount++;
                            //set dirty bit
                            string sidAndTenant = user.sid + Convert.ToString(TenantId);
                            LfFormsRoles.Current.SetDirty(sidAndTenant);
                        }
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupById(Infrastructure.FormsAppContext.Current, account.Id);
                        if (group != null)
                        {
                            // Only the first tenant mapping of the group has its role cleared.
                            var firstTenantMapping = group.cf_tenant_group_mapping.FirstOrDefault();
                            //set the group mapping to be null first before remove group.
                            //fixed the bug that still has trigger works after remove the group.
                            if (firstTenantMapping != null && firstTenantMapping.cf_roles != null)
                            {
                                firstTenantMapping.cf_roles = null;
                            }
                            group.Remove(Infrastructure.FormsAppContext.Current);
                            accountsCount++;
                            LfFormsRoles.Current.SetDirty(null);
                        }
                    }
                    // The message tracks the running count: exactly one deletion gives the
                    // singular text; zero or several give the plural text. A later success
                    // overwrites an earlier error message, but hasError stays true.
                    if (accountsCount == 1)
                    {
                        msg = FormsResource.Properties.Resources.STR_USER_DELETED;
                    }
                    else
                    {
                        msg = FormsResource.Properties.Resources.STR_USERS_DELETED;
                    }

                    Infrastructure.FormsAppContext.Current.Commit();
                }
                catch (Exception e)
                {
                    hasError = true;
                    msg = e.Message;
                    Status = ModelStatus.Failed;
                    FormsLoggingService.Current.HandleError(Infrastructure.FormsAppContext.Current, e);
                }
            }
        }

        /// <summary>
        /// Deletes inactive forms users or groups, never the current logon user.
        /// </summary>
        /// <param name="accounts"></param>
        /// <param name="currentLogonUserId"></param>
        public void DeleteFormsUsers(List<AccountIdentity> accounts, int currentLogonUserId)
        {
            int accountsCount = 0;
            foreach (var account in accounts)
            {
                try
                {
                    if (!account.IsGroup)
                    {
                        var user = cf_users.GetSingleUserById(Infrastructure.FormsAppContext.Current, account.Id);
                        if (user != null && BusinessProcessId == -1)
                        {
                            // Meeting the logged-on user ends the whole call at once; later
                            // accounts are not processed, and accounts already committed stay
                            // deleted.
                            if (user.user_id == currentLogonUserId)
                            {
                                Status = ModelStatus.DeleteOnSelf;
                                return;
                            }

                            if (user.is_activated != 1)
                            {
                                user.Remove(Infrastructure.FormsAppContext.Current);
                                accountsCount++;
                                //set dirty bit
                                string sidAndTenant = user.sid + Convert.ToString(TenantId);
                                LfFormsRoles.Current.SetDirty(sidAndTenant);
                            }
                        }
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupById(Infrastructure.FormsAppContext.Current, account.Id);
                        if (group != null && group.is_activated != 1)
                        {
                            group.Remove(Infrastructure.FormsAppContext.Current);
                            accountsCount++;
                            LfFormsRoles.Current.SetDirty(null);
                        }
                    }
                    if (accountsCount == 1)
                    {
                        msg = FormsResource.Properties.Resources.STR_USER_DELETED;
                    }
                    else
                    {
                        msg = FormsResource.Properties.Resources.STR_USERS_DELETED;
                    }

                    Infrastructure.FormsAppContext.Current.Commit();
                }
                catch (Exception e)
                {
                    hasError = true;
                    msg = e.Message;
                    Status = ModelStatus.Failed;
                    FormsLoggingService.Current.HandleError(Infrastructure.FormsAppContext.Current, e);
                }
            }
        }

        #endregion

        #region Security Settings

        /// <summary>
        /// Loads the accounts holding roles in this business process: users first, then groups,
        /// each list sorted by RDN, or by Name when RDN is empty. AccountsInRole is the two lists
        /// joined in that order, and the role choices are the business-process roles.
        /// </summary>
        public void GetAuthorizedUsersAndGroupsByBPId()
        {
            AccountsInRole = new List<cf_v_user_group_in_role>();

            UserAccountsInRole = _BusinessRepo.GetAuthorizedUsers(BusinessProcessId, 0);
            UserAccountsInRole = new List<cf_v_user_group_in_role>(from u in UserAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
            AccountsInRole.AddRange(UserAccountsInRole);

            GroupAccountsInRole = cf_business_processes.GetAuthorizedGroups(Infrastructure.FormsAppContext.Current, BusinessProcessId, 0);
            GroupAccountsInRole = new List<cf_v_user_group_in_role>(from u in GroupAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
            AccountsInRole.AddRange(GroupAccountsInRole);

            FormRolesArray = cf_roles.GetBusinessProcessRoles(Infrastructure.FormsAppContext.Current);

            ProcessAccountInRoleList();
        }

        /// <summary>
        /// Same loading as the per-process version but with groups before users and the system
        /// roles as the role choices.
        /// </summary>
        public void GetSystemAuthorizedUsersAndGroups()
        {
            AccountsInRole = new List<cf_v_user_group_in_role>();

            GroupAccountsInRole = cf_business_processes.GetAuthorizedGroups(Infrastructure.FormsAppContext.Current, BusinessProcessId, 0);
            GroupAccountsInRole = new List<cf_v_user_group_in_role>(from u in GroupAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
            AccountsInRole.AddRange(GroupAccountsInRole);

            UserAccountsInRole = _BusinessRepo.GetAuthorizedUsers(BusinessProcessId, 0);
            UserAccountsInRole = new List<cf_v_user_group_in_role>(from u in UserAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
            AccountsInRole.AddRange(UserAccountsInRole);

            FormRolesArray = cf_roles.GetSystemRoles(Infrastructure.FormsAppContext.Current);

            ProcessAccountInRoleList();
        }

        

        /// <summary>
        /// Get authorized user and authorized group for Forms user, Filter is also applied to groups
        /// </summary>
        public void GetLFAuthorizedUsersAndGroups(string filter, string sort, int offset, int limit, string include)
        {
            if (BusinessProcessId != -1)
            {
                AccountsInRole = new List<cf_v_user_group_in_role>();

                GroupAccountsInRole = cf_business_processes.GetAuthorizedGroups(Infrastructure.FormsAppContext.Current, BusinessProcessId, 1);
                GroupAccountsInRole = new List<cf_v_user_group_in_role>(from u in GroupAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
                AccountsInRole.AddRange(GroupAccountsInRole);

                UserAccountsInRole = _BusinessRepo.GetAuthorizedUsers(BusinessProcessId, 1);
                UserAccountsInRole = new List<cf_v_user_group_in_role>(from u in UserAccountsInRole orderby String.IsNullOrEmpty(u.RDN) ? u.Name : u.RDN select u);
                AccountsInRole.AddRange(UserAccountsInRole);


                FormRolesArray = cf_roles.GetBusinessProcessRoles(Infrastructure.FormsAppContext.Current);
                ProcessAccountInRoleList();
            }
            else
            {
                GetAllNamedUsers(filter, sort, offset, limit, include);
            }
        }

        // For managing permission in the Visual Designer.
        public void GetLDAPAndParticipantUsers(string filter, string sort, int offset, int limit, string include)
        {
            AccountsInRole = new List<cf_v_user_group_in_role>();

            var pagedAccounts = new UserServices(new WebApiContext(Infrastructure.FormsAppContext.Current))
                .NewGetPagedParticipants(filter, sort, offset, limit, include);
            AccountsInRole = pagedAccounts.Accounts;
            totalNumberOfAccounts = pagedAccounts.TotalAccounts;
            activedParticipantsCount = pagedAccounts.ActivatedParticipants;

            FormRolesArray = cf_roles.GetBusinessProcessRoles(Infrastructure.FormsAppContext.Current);
            ProcessAccountInRoleList();
        }

        /// <summary>
        /// Paged like GetLDAPAndParticipantUsers but through the named-accounts query. It does not
        /// update the active participant count.
        /// </summary>
        public void GetAllNamedUsers(string filter, string sort, int offset, int limit, string include)
        {
            AccountsInRole = new List<cf_v_user_group_in_role>();

            var pagedAccounts = new UserServices(new WebApiContext(Infrastructure.FormsAppContext.Current))
                .NewGetPagedNamedAccounts(filter, sort, offset, limit, include);
            AccountsInRole = pagedAccounts.Accounts;
            totalNumberOfAccounts = pagedAccounts.TotalAccounts;

            FormRolesArray = cf_roles.GetBusinessProcessRoles(Infrastructure.FormsAppContext.Current);
            ProcessAccountInRoleList();
        }

        /// <summary>
        /// Must run after AccountsInRole is loaded. SIDs are compared case-insensitively. Example:
        /// AccountsInRole [A, B, C] with C's SID just added becomes [C, A, B] with C flagged as
        /// changed. Just-changed accounts are flagged but keep their position.
        /// </summary>
        public void ProcessAccountInRoleList()
        {
            if (AccountsJustAdded != null && AccountsJustAdded.Count > 0)
            {
                AccountsInRoleJustAdded = AccountsInRole.Where(a => AccountsJustAdded.Contains(a.Sid, StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (var u in AccountsInRoleJustAdded)
                {
                    AccountsInRole.Remove(u);
                    u.IsChanged = true;
                }
                if (AccountsInRoleJustAdded.Count > 0)
                {
                    AccountsInRole.InsertRange(0, AccountsInRoleJustAdded);
                }
            }
            if (AccountsJustChanged != null && AccountsJustChanged.Count > 0)
            {
                AccountsInRoleJustChanged = AccountsInRole.Where(a => AccountsJustChanged.Contains(a.Sid, StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (var u in AccountsInRoleJustChanged)
                {
                    u.IsChanged = true;
                }
            }
        }

        /// <summary>
        /// Gives the last account sync time as milliseconds since 1970-01-01 UTC, e.g. one second
        /// past the epoch gives "1000". DateTime.MinValue means no sync recorded and gives an empty
        /// string.
        /// </summary>
        public string GetLastSyncTimeString()
        {
            DateTime lastSyncDate = Infrastructure.FormsAppContext.Current.OptionRepository.GetLastSyncAccountTimeUTC();

            if (lastSyncDate != DateTime.MinValue)
            {
                return lastSyncDate.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true, with the delete-self status and message, only when a non-group id equals
        /// the caller's own user id, that user is active, and the model is at BusinessProcessId -1.
        /// In every other case it returns false and leaves the state unchanged.
        /// </summary>
        public bool CheckOnDeleteCurrent(int userId, ObnevioIdentity identity, bool isGroup)
        {
            if (!isGroup && identity.UserId == userId)
            {
                Expression<Func<cf_users, bool>> curUserFilter = u => userId == u.user_id && u.is_activated == 1;
                if (cf_users.GetSingleUser(Infrastructure.FormsAppContext.Current, curUserFilter) != null && BusinessProcessId == -1)
                {
                    Status = ModelStatus.DeleteOnSelf;
                    msg = FormsResource.Properties.Resources.ERR_DELETE_SELF;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method is to handle the deletion of authorized users and groups, the operation is based on "id" and "uid" 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="uid"></param>
        /// <param name="identity"></param>
        /// <param name="isGroup"></param>
        public void DeleteOneAuthorizedUserOrGroup(int id, int uid, ObnevioIdentity identity, bool isGroup)
        {
            _BusinessRepo.UpdateBpMetaData(BusinessProcessId, identity.UserId, cf_business_processes.UpdateOption.SaveSecuritySettings);
            using (_DB = new LFFormsEntities())
            {
                cf_users currentUser = _DB.cf_users.FirstOrDefault(us => us.user_id == identity.UserId);

                if (!isGroup)
                {
                    DeleteOneAuthorizedUser(id, uid, currentUser);
                }
                else
                {
                    DeleteOneAuthorizedGroup(id, uid, currentUser);
                }
                msg = FormsResource.Properties.Resources.STR_USER_DELETED;
            }
        }

        /// <summary>
        /// Per-process path: every role row of the user in this process is replaced by one row with
        /// role_id 0, stamped with the acting user's latest snapshot and the current UTC time.
        /// Nothing changes when the user has no rows.
        /// </summary>
        private void DeleteOneAuthorizedUser(int userId, int uid, cf_users currentUser)
        {
            if (BusinessProcessId != -1)
            {
                var userInRoles = _DB.cf_users_in_role.Where(ur => ur.user_id == userId && ur.bizprocess_applied == BusinessProcessId).ToList();
                
                if (userInRoles != null && userInRoles.Count > 0)
                {
                    // All rows share the same user, so the first row gives the user for the cache
                    // key and the user_id of the replacement row.
                    cf_users user = userInRoles[0].cf_users;
                    if (user != null)
                    {
                        string sidAndTenant = user.sid + Convert.ToString(TenantId);
                        LfFormsRoles.Current.SetDirty(sidAndTenant);
                    }

                    cf_users_in_role newUserInRole = new cf_users_in_role();
                    newUserInRole.role_id = 0;
                    newUserInRole.bizprocess_applied = BusinessProcessId;
                    newUserInRole.user_id = userInRoles[0].user_id;
                    newUserInRole.cf_user_snapshot = currentUser.GetLatestSnapshot();
                    newUserInRole.date_updated = DateTime.UtcNow;

                    // Old rows are removed and the replacement is added in the same SaveChanges,
                    // so the change is written as one save.
                    foreach (var userInRole in userInRoles)
                    {
                        _DB.cf_users_in_role.Remove(userInRole);
                    }

                    _DB.cf_users_in_role.Add(newUserInRole);
                    _DB.SaveChanges();
                }
            }
            else
            {
                // BusinessProcessId == -1 Remove the role permissions from user account.
                var tenantUserMapping = _DB.cf_tenant_user_mapping.FirstOrDefault(um => um.cf_tenant_user_id == uid);

                if (tenantUserMapping != null && tenantUserMapping.cf_roles != null)
                {
                    tenantUserMapping.cf_roles = null;
                    _DB.SaveChanges();

                    //Set sid dirty bit to check of tenant permission
                    string sidAndTenant = tenantUserMapping.cf_users.sid + Convert.ToString(TenantId);
                    LfFormsRoles.Current.SetDirty(sidAndTenant);
                }
            }
        }

        /// <summary>
        /// Per-process path: finds the row by its group_role_id, then replaces every row of that
        /// group in this process with one role_id 0 row. The whole role cache is marked dirty
        /// afterwards.
        /// </summary>
        private void DeleteOneAuthorizedGroup(int groupId, int uid, cf_users currentUser)
        {
            if (BusinessProcessId != -1)
            {
                var groupInRole = _DB.cf_usergroups_in_role.FirstOrDefault(gr => gr.group_role_id == uid && gr.bizprocess_applied == BusinessProcessId);
                if (groupInRole != null)
                {
                    cf_usergroups_in_role newGroupInRole = new cf_usergroups_in_role();
                    newGroupInRole.role_id = 0;
                    newGroupInRole.bizprocess_applied = BusinessProcessId;
                    newGroupInRole.group_id = groupInRole.group_id;
                    newGroupInRole.cf_user_snapshot = currentUser.GetLatestSnapshot();
                    newGroupInRole.date_updated = DateTime.UtcNow;
                    // remove all inserted roles in the process.
                    List<cf_usergroups_in_role> ugrs = _DB.cf_usergroups_in_role.Where(ugr => ugr.group_id == groupInRole.group_id && ugr.bizprocess_applied == BusinessProcessId).ToList();
                    foreach (var ugr in ugrs)
                    {
                        _DB.cf_usergroups_in_role.Remove(ugr);
                    }
                    _DB.cf_usergroups_in_role.Add(newGroupInRole);
                    _DB.SaveChanges();
                    LfFormsRoles.Current.SetDirty(null);
                }
            }
            else
            {
                // BusinessProcessId == -1 Remove the role permissions from the group.
                var tenantUserMapping = _DB.cf_tenant_group_mapping.FirstOrDefault(gm => gm.tenant_group_id == uid);

                if (tenantUserMapping != null && tenantUserMapping.cf_roles != null)
                {
                    tenantUserMapping.cf_roles = null;
                    _DB.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Save the roles for provided users and groups
        /// </summary>
        public void SaveBPSecuritySettings(int currentUserId)
        {
            if (AccountsInRole != null && AccountsInRole.Count > 0)
            {
                using (_DB = new LFFormsEntities())
                {
                    cf_users currentUser = _DB.cf_users.FirstOrDefault(us => us.user_id == currentUserId);

                    foreach (cf_v_user_group_in_role accountWithRole in AccountsInRole)
                    {
                        // Decided before saving, since saving adds a role row and the check would
                        // then always find one.
                        bool IsJustAdded = !cf_users_in_role.UserHasRoleForProcess(Infrastructure.FormsAppContext.Current, BusinessProcessId, accountWithRole.Id);

                        // A backslash in the name, as in a domain\name form, marks a Windows
                        // account.
                        accountWithRole.IsWinAccount = accountWithRole.Name.Contains('\\');

                        if (!accountWithRole.IsGroup)
                        {
                            SaveRolesForUser(accountWithRole, currentUser);
                        }
                        else
                        {
                            SaveRolesForGroup(accountWithRole, currentUser);
                            LfFormsRoles.Current.SetDirty(null);
                        }

                        if (IsJustAdded)
                        {
                            AccountsJustAdded.Add(accountWithRole.Sid);
                        }
                        else
                        {
                            AccountsJustChanged.Add(accountWithRole.Sid);
                        }
                    }

                    _DB.SaveChanges();
                }
                _BusinessRepo.UpdateBpMetaData(BusinessProcessId, ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId, cf_business_processes.UpdateOption.SaveSecuritySettings);
            }
        }

        /// <summary>
        /// Save the roles for users and groups managed in system settings
        /// </summary>
        public bool SaveRolesForUserAndGroup(int currentUser)
        {
            _DB = (FormsEntities)Infrastructure.FormsAppContext.Current.GetPersistenceContext();
            cf_users currentUser_ = _DB.cf_users.FirstOrDefault(us => us.user_id == currentUser);

            if (AccountsInRole != null && AccountsInRole.Count > 0)
            {
                foreach (cf_v_user_group_in_role accountWithRole in AccountsInRole)
                {
                    // A UniqueId of 0 means the account has no existing mapping row, so it counts
                    // as newly added; SaveRolesForGroup uses the same test to decide whether to
                    // clear an old role.
                    bool IsJustAdded = (accountWithRole.UniqueId == 0);

                    accountWithRole.IsWinAccount = accountWithRole.Name.Contains('\\');

                    // The caller's own user entry is skipped and a self-modification warning is
                    // set; other accounts in the list are still saved.
                    if (currentUser == accountWithRole.Id && !accountWithRole.IsGroup)
                    {
                        // Prevent admin from changing its own role. Although this is server side enforcement on the backend, this snippet is not necessary as the client already displays error message.
                        Status = ModelStatus.SelfModifyWarning;
                        var selfModificationException = LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Users_SelfModification);
                        msg = selfModificationException.Message;
                        FormsLoggingService.Current.HandleWarning(Infrastructure.FormsAppContext.Current, selfModificationException);
                        continue;
                    }

                    if (!accountWithRole.IsGroup)
                    {
                        SaveRolesForUser(accountWithRole, currentUser_);
                    }
                    else
                    {
                        SaveRolesForGroup(accountWithRole, currentUser_);
                        LfFormsRoles.Current.SetDirty(null);
                    }

                    if (IsJustAdded)
                    {
                        AccountsJustAdded.Add(accountWithRole.Sid);
                    }
                    else
                    {
                        AccountsJustChanged.Add(accountWithRole.Sid);
                    }
                }
                Infrastructure.FormsAppContext.Current.Commit();

                // One timestamp and snapshot id are shared by every audit row from this save. The
                // snapshot is read after the commit so it is the acting user's latest.
                DateTime timestamp = DateTime.UtcNow;
                int newSnapshotID = currentUser_.GetLatestSnapshot().id;

                foreach (var accountWithRole in AccountsInRole)
                {
                    // Add one row of audit for each saved user/group instead of all together
                    if (currentUser != accountWithRole.Id || accountWithRole.IsGroup)
                    {
                        _DB.RecordSecurityChange(accountWithRole.IsGroup ? 0 : 1, timestamp, newSnapshotID, accountWithRole.Id);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates one registered Forms user in the default tenant with the participant role, then
        /// gives it a SID. Throws before any work when the name is empty.
        /// </summary>
        private void AddParticipant(cf_v_user_group_in_role account, cf_tenants defaultTenant, cf_roles participantRole, bool actived)
        {
            if (String.IsNullOrEmpty(account.Name))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.Users_InvalidUserName);
            }

            string salt;
            string password = LFEncryptionProvider.PasswordBasedEncrypt(account.Password, out salt);
            var user = UserFactory.Current.CreateRegisteredUser(
                AppContext,
                account.Name,
                account.RDN,
                account.Email,
                UserType.NormalForms,
                actived,
                password,
                salt
            );
            var tenantUser = new cf_tenant_user_mapping
            {
                tenant_id = defaultTenant.tenant_id,
                cf_roles = participantRole
            };
            user.cf_tenant_user_mapping.Add(tenantUser);
            // The first commit is needed so the database assigns user_id; the SID below is built
            // from the server id and that user_id, and would be wrong before it exists.
            Infrastructure.FormsAppContext.Current.Commit();

            // Generate SID
            byte[] sid = SidUtils.InitializeObnevioSid(
                new Guid(Infrastructure.FormsAppContext.Current.OptionRepository.GetFormsOptions(OptionKeys.FormsServerId, false)),
                user.user_id
            );
            // The string SID is stored and a snapshot is created before the second commit, so the
            // snapshot includes the SID.
            user.sid = SidUtils.ConvertSidToStringSid(sid);
            user.CreateNewSnapshot();
            Infrastructure.FormsAppContext.Current.Commit();

            if (!AccountsJustChanged.Contains(user.sid))
            {
                AccountsJustChanged.Add(user.sid);
            }
        }

        /// <summary>
        /// Returns without changes when the user id is unknown. Otherwise it marks that user's
        /// cached permissions dirty, clears any existing role, and sets the new RoleId, as a
        /// process role row or on the tenant mapping.
        /// </summary>
        private void SaveRolesForUser(cf_v_user_group_in_role accountWithRole, cf_users currentUser)
        {
            cf_users user = _DB.cf_users.FirstOrDefault(us => us.user_id == accountWithRole.Id);
            if (user == null)
            {
                return;
            }

            //set user dirty bit to check of permission changes
            string sidAndTenant = user.sid + Convert.ToString(TenantId);
            LfFormsRoles.Current.SetDirty(sidAndTenant);
            
            cf_tenant_user_mapping userTenantMapping = null;
            // search for the existing role, remove it, if any
            if (cf_users_in_role.UserHasRoleForProcess(Infrastructure.FormsAppContext.Current, BusinessProcessId, accountWithRole.Id))
            {
                // Per-process: all of the user's rows for this process are removed, so the insert
                // below leaves exactly one row.
                if (BusinessProcessId != -1)
                {
                    foreach (var userWithRoleInProcess in _DB.cf_users_in_role.Where(ur => ur.user_id == accountWithRole.Id && ur.bizprocess_applied == BusinessProcessId))
                    {
                        _DB.cf_users_in_role.Remove(userWithRoleInProcess);
                    }
                }
                else
                {
                    // System level: the mapping is found by UniqueId within tenant 0, and only its
                    // role is cleared.
                    userTenantMapping = _DB.cf_tenant_user_mapping.FirstOrDefault(u => u.cf_tenant_user_id == accountWithRole.UniqueId && u.tenant_id == 0);
                    if (userTenantMapping != null && userTenantMapping.cf_roles != null)
                    {
                        userTenantMapping.cf_roles = null;
                    }
                }
            }

            if (BusinessProcessId != -1)
            {
                //insert new role into database
                var newUserWithRole = new cf_users_in_role();

                newUserWithRole.role_id = accountWithRole.RoleId;
                newUserWithRole.bizprocess_applied = BusinessProcessId;
                newUserWithRole.user_id = accountWithRole.Id;
                newUserWithRole.cf_user_snapshot = currentUser.GetLatestSnapshot();
                newUserWithRole.date_updated = DateTime.UtcNow;

                _DB.cf_users_in_role.Add(newUserWithRole);
            }
            else
            {
                // The role is always set on the user's first tenant mapping, replacing the mapping
                // found above. A user with no mappings gets no role. An unknown RoleId gives a
                // null role.
                if (user.cf_tenant_user_mapping.Count > 0)
                {
                    userTenantMapping = user.cf_tenant_user_mapping.First();
                }

                if (userTenantMapping != null)
                {
                    cf_roles selectedRole = _DB.cf_roles.FirstOrDefault(rl => rl.role_id == accountWithRole.RoleId);

                    userTenantMapping.cf_roles = selectedRole;
                }
            }
        }

        /// <summary>
        /// Returns without changes when the group id is unknown. Existing roles are cleared only
        /// when UniqueId is non-zero, i.e. the group already had a mapping row. The new role then
        /// goes in as a process row or on the first tenant mapping.
        /// </summary>
        private void SaveRolesForGroup(cf_v_user_group_in_role accountWithRole, cf_users currentUser)
        {
            cf_usergroups group = _DB.cf_usergroups.FirstOrDefault(us => us.group_id == accountWithRole.Id);
            if (group == null)
            {
                return;
            }

            //Remove the roles

            if (accountWithRole.UniqueId != 0)
            {
                if (BusinessProcessId != -1)
                {
                    // ToList copies the matches before removal, so the tracked set is not changed
                    // while it is being enumerated.
                    foreach (var groupWithRoleInProcess in _DB.cf_usergroups_in_role.Where(ugr => ugr.group_id == accountWithRole.Id && ugr.bizprocess_applied == BusinessProcessId).ToList())
                    {
                        _DB.cf_usergroups_in_role.Remove(groupWithRoleInProcess);
                    }
                }
                else
                {
                    var tenantGroupMapping = _DB.cf_tenant_group_mapping.FirstOrDefault(ugr => ugr.tenant_group_id == accountWithRole.UniqueId);
                    if (tenantGroupMapping != null)
                    {
                        // The group is taken from the mapping so that the assignment below works
                        // on the mapped group's tenant mappings.
                        group = tenantGroupMapping.cf_usergroups;
                    }
                    if (tenantGroupMapping != null && tenantGroupMapping.cf_roles != null)
                    {
                        tenantGroupMapping.cf_roles = null;
                    }
                }
            }

            if (BusinessProcessId != -1)
            {
                //insert new role into database
                cf_usergroups_in_role newGroupWithRole = new cf_usergroups_in_role();
                newGroupWithRole.role_id = accountWithRole.RoleId;
                newGroupWithRole.bizprocess_applied = BusinessProcessId;
                newGroupWithRole.group_id = accountWithRole.Id;
                newGroupWithRole.cf_user_snapshot = currentUser.GetLatestSnapshot();
                newGroupWithRole.date_updated = DateTime.UtcNow;

                // Added through the group's collection rather than the set; the caller's save
                // writes it.
                group.cf_usergroups_in_role.Add(newGroupWithRole);
            }
            else
            {
                cf_tenant_group_mapping tenantGroupMapping = null;

                if (group != null && group.cf_tenant_group_mapping.Count > 0)
                {
                    tenantGroupMapping = group.cf_tenant_group_mapping.First();
                }

                if (tenantGroupMapping != null)
                {
                    cf_roles selectedRole = _DB.cf_roles.FirstOrDefault(rl => rl.role_id == accountWithRole.RoleId);

                    // The only case where the chosen role is replaced: group id -1 with the role
                    // whose lowered name is "inherit".
                    if (group.group_id == -1 && selectedRole.lowered_role_name == "inherit")
                    {
                        //default add role 'User' to group 'Everyone'
                        selectedRole = cf_roles.GetBasicUserRole(Infrastructure.FormsAppContext.Current);
                    }

                    tenantGroupMapping.cf_roles = selectedRole;
                }
            }
        }

        /// <summary>
        /// Determine if an LF7 database is configured for this forms instance.
        /// </summary>
        /// <returns></returns>
        public bool NoRepositoryConfigured()
        {
            var setting = cf_lfdb.GetFirstLfDb(Infrastructure.FormsAppContext.Current);
            if (setting == null)
                return true;

            return false;
        }

        #endregion
    }
}
