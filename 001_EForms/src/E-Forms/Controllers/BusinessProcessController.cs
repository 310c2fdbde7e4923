/*
 * Lets an administrator enable, add, edit and delete participant and forms-user accounts and
 * change their system roles, answering each request with JSON that holds the refreshed page of
 * accounts. Each public action calls CheckAuthority before changing anything; when that throws an
 * insufficient-licensed-participant error, a failure audit event is recorded and the exception is
 * rethrown. On success an action may snapshot account details, applies the change through a new
 * AuthorizationViewModel, reloads the list with the caller's filter, sort, offset, limit and
 * include, and records a bulk audit event. Every audit helper does nothing, or returns an empty
 * list, while the audit event logger is disabled.
 */
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace E_Forms.Controllers
{
    //This controller contain some action related to the Participant & Administrator view mode. It contains functions for getting, creating, removing, and saving roles for users & groups.
    public partial class BusinessProcessController : _MasterController
    {
        /// <summary>
        /// Builds the JSON reply for the account-list actions. The participant actions pass true,
        /// which adds license info and hasLicenseError to the shared fields. The forms-user and
        /// role actions pass false and get only the list, the total, the status and the message.
        /// </summary>
        private ContentResult ReturnedUsersData(AuthorizationViewModel model, bool forPUsers)
        {
            // MaxJsonLength is raised to Int32.MaxValue so that a large list of accounts does not
            // exceed the serializer's default length limit and fail.
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            if (forPUsers)
            {
                // Status is sent as its integer value, so the client compares numeric codes rather
                // than enum names.
                return JsonContent(serializer.Serialize(new
                {
                    authorized_users_groups = model.AccountsInRole,
                    total = model.TotalNumberOfAccounts,
                    status = (int)model.Status,
                    message = model.Message,
                    LicInfo = model.ParticipantLicInfo,
                    hasLicenseError = model.HasLicenseError
                }));
            }
            else
            {
                return JsonContent(serializer.Serialize(new
                {
                    authorized_users_groups = model.AccountsInRole,
                    total = model.TotalNumberOfAccounts,
                    status = (int)model.Status,
                    message = model.Message
                }));
            }
        }

        /// <summary>
        /// Reply that carries only status and message, with no account list, using the same raised
        /// serializer length limit.
        /// </summary>
        private ContentResult ReturnedUsersData(AuthorizationViewModel model)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
            return JsonContent(serializer.Serialize(new
            {
                status = (int)model.Status,
                message = model.Message
            }));
        }

        /// <summary>
        /// API for Active users group or users to Participant
        /// </summary>
        /// <param name="accounts"></param>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult EnableParticipants(List<AccountIdentity> accounts, bool enabled, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            // CheckAuthority signals refusal by throwing LFFormsException, so the rest of the
            // method runs only when it returns normally.
            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                // Only the insufficient-licensed-participant error is audited. Any other error
                // code is rethrown with no audit record.
                FormsErrorCode error = ex.GetErrorCode();
                if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                {
                    AuditParticipantLicenseChangeFail(accounts, enabled, error);
                }

                // A bare throw rethrows the original exception with its stack trace intact, so the
                // caller sees the same error after the failure has been audited.
                throw;
            }

            // The audit snapshot is taken before the model changes anything, so the event holds
            // each account's state before the license change. The list is empty when logging is
            // off.
            List<AuditAccountInfoModel> accountInfoModels = ExecuteAuditingBeforeEnableParticipants(accounts, enabled);

            // A fresh model is built with -1 as its identifier, the same value the other
            // account-wide actions in this controller use.
            var model = new AuthorizationViewModel(-1);
            // The change is applied before the reload, so the list returned in the response
            // already shows the new enabled state.
            model.EnableParticipants(accounts, enabled);
            model.GetLDAPAndParticipantUsers(filter, sort, offset, limit, include);

            var data = ReturnedUsersData(model, true);
            // && binds tighter than ||, so this reads Succeeded OR (no error AND something
            // changed). For example, a status other than Succeeded with HasError false and two
            // sids in AccountsJustChanged still records an audit event for those two accounts.
            if (model.Status == ModelStatus.Succeeded || !model.HasError && model.AccountsJustChanged.Count > 0)
            {
                ExecuteAuditingAfterEnableParticipants(accountInfoModels, model.AccountsJustChanged);
            }

            return data;
        }

        /// <summary>
        /// Returns audit details for every requested account. Narrowing them to the accounts that
        /// really changed happens afterwards, in ExecuteAuditingAfterEnableParticipants.
        /// </summary>
        private List<AuditAccountInfoModel> ExecuteAuditingBeforeEnableParticipants(List<AccountIdentity> accounts, bool enabled)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return new List<AuditAccountInfoModel>();
            }

            return AuditAccoutInfoHelper.GetAuditAccoutInfosInEnableParticipants(accounts, enabled);
        }

        private void ExecuteAuditingAfterEnableParticipants(List<AuditAccountInfoModel> accountInfoModels, List<string> accoutsChanged)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            // Keeps only the snapshots whose Sid appears in the changed list. If three accounts
            // were requested and two sids came back as changed, the bulk event holds two entries.
            List<AuditAccountInfoModel> successAuditAccoutInfos = accountInfoModels.Where(ac => accoutsChanged.Contains(ac.Sid)).ToList();
            FormsAuditEventFactory.ParticipantLicenseChangeBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                successAuditAccoutInfos).Record();
        }

        /// <summary>
        /// Records a failed bulk license-change event when the authority check refused the request
        /// before any change was applied.
        /// </summary>
        private void AuditParticipantLicenseChangeFail(List<AccountIdentity> accounts, bool enabled, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            List<AuditAccountInfoModel> accountInfoModels = AuditAccoutInfoHelper.GetAuditAccoutInfosInEnableParticipants(accounts, enabled);
            // The license-change details are cleared on every entry because the refused request
            // changed no license, so the failure event carries account identities only.
            accountInfoModels.ForEach(ac =>
            {
                ac.ParticipantLicenseChanges = null;
            });
            FormsAuditEventFactory.ParticipantLicenseChangeBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                accountInfoModels).RecordFailure(errorCode);
        }

        /// <summary>
        /// Add participant
        /// </summary>
        /// <param name="accounts"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult AddParticipants(List<cf_v_user_group_in_role> accounts, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            // Same authority gate as EnableParticipants, except that here the logger-enabled check
            // is made before the failure audit helper is called.
            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    FormsErrorCode error = ex.GetErrorCode();
                    if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                    {
                        ExecuteAuditAddParticipantsFail(accounts, error);
                    }
                }

                throw;
            }

            AuthorizationViewModel model = new AuthorizationViewModel(-1);
            // AddParticipants fills AccountsJustChanged with the sids it added, and the audit step
            // below reads that list after the reload.
            model.AddParticipants(accounts);
            model.GetLDAPAndParticipantUsers(filter, sort, offset, limit, include);
            // Unlike EnableParticipants, this audit is not gated on the model status. It records
            // whatever sids the model reported as changed, which can be none.
            ExecuteAuditingAfterAddParticipants(model.AccountsJustChanged);
            return ReturnedUsersData(model, true);
        }

        /// <summary>
        /// Builds the failure event straight from the values the request posted, with no database
        /// lookup. The account's RDN is used as the display name.
        /// </summary>
        private void ExecuteAuditAddParticipantsFail(List<cf_v_user_group_in_role> accounts, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            List<AuditAccountInfoModel> accountList = new List<AuditAccountInfoModel>();
            foreach (var account in accounts)
            {
                accountList.Add(new AuditAccountInfoModel()
                {
                    Name = account.Name,
                    DisplayName = account.RDN,
                    Email = account.Email,
                    Sid = account.Sid
                });
            }
            FormsAuditEventFactory.ParticipantAddBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                accountList).RecordFailure(errorCode);
        }

        /// <summary>
        /// Resolves each changed sid to its stored user row, making one lookup per sid. Sids with
        /// no matching user are skipped, so the event can hold fewer entries than the list it was
        /// given.
        /// </summary>
        private void ExecuteAuditingAfterAddParticipants(List<string> accountSidList)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            List<AuditAccountInfoModel> accountInfoList = new List<AuditAccountInfoModel>();
            foreach (string accountSid in accountSidList)
            {
                // Looks a user up by sid through the shared application context, and yields null
                // when none matches, which is handled on the next line.
                cf_users account = cf_users.GetSingleUser(FormsAppContext.Current, u => u.sid == accountSid);
                if (account != null)
                {
                    accountInfoList.Add(new AuditAccountInfoModel()
                    {
                        Name = account.username,
                        DisplayName = account.displayname,
                        Email = account.email,
                        Sid = account.sid,
                    });
                }
            }

            FormsAuditEventFactory.ParticipantAddBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                accountInfoList).Record();
        }

        /// <summary>
        /// Delete forms user
        /// </summary>
        /// <param name="accounts"></param>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult DeleteFormsUser(List<AccountIdentity> accounts, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            // Same gate as the other actions. The failure event uses the named-user delete event
            // and the forms-user (true) account lookup.
            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    FormsErrorCode error = ex.GetErrorCode();
                    if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                    {
                        // true selects the named-user form of the delete lookup, matching the
                        // NamedUserDeleteBulk event below.
                        List<AuditAccountInfoModel> accountInfoModels = AuditAccoutInfoHelper.GetAuditAccountInfosForDeleteAccounts(accounts, true);
                        FormsAuditEventFactory.NamedUserDeleteBulk(
                            HttpContext.Request.UserAgent,
                            HttpContext.User.Identity,
                            accountInfoModels).RecordFailure(error);
                    }
                }

                throw;
            }

            // The snapshot is read before the deletion so the audit event describes the accounts
            // as they were before removal.
            List<AuditAccountInfoModel> auditAccoutInfos = ExecuteAuditingBeforeDeleteAccounts(accounts, true);

            var model = new AuthorizationViewModel(-1);
            // DeleteFormsUsers is given the acting user's numeric id, taken from the
            // ObnevioIdentity of the current request.
            model.DeleteFormsUsers(accounts, (HttpContext.User.Identity as ObnevioIdentity).UserId);
            // After deleting forms users, the reply lists authorized users and groups rather than
            // participants, which is why false is passed to ReturnedUsersData below.
            model.GetLFAuthorizedUsersAndGroups(filter, sort, offset, limit, include);

            // The event is recorded with every snapshotted account, whatever status the model
            // reached.
            ExecuteAuditingAfterDeleteAccounts(auditAccoutInfos, true);

            return ReturnedUsersData(model, false);
        }

        /// <summary>
        /// Delete Participant account
        /// </summary>
        /// <param name="accounts"></param>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult DeleteParticipants(List<AccountIdentity> accounts, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    FormsErrorCode error = ex.GetErrorCode();
                    if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                    {
                        // false selects the participant form of the delete lookup, matching
                        // ParticipantDeleteBulk.
                        List<AuditAccountInfoModel> accountInfoModels = AuditAccoutInfoHelper.GetAuditAccountInfosForDeleteAccounts(accounts, false);
                        FormsAuditEventFactory.ParticipantDeleteBulk(
                            HttpContext.Request.UserAgent,
                            HttpContext.User.Identity,
                            accountInfoModels).RecordFailure(error);
                    }
                }

                throw;
            }

            List<AuditAccountInfoModel> auditAccoutInfos = ExecuteAuditingBeforeDeleteAccounts(accounts, false);

            var model = new AuthorizationViewModel(-1);
            // Unlike DeleteFormsUser, this call passes the acting user's name instead of a numeric
            // id.
            model.DeleteParticipants(accounts, HttpContext.User.Identity.Name);
            model.GetLDAPAndParticipantUsers(filter, sort, offset, limit, include);

            // As with forms users, every account from the pre-delete snapshot is recorded,
            // whatever the model status.
            ExecuteAuditingAfterDeleteAccounts(auditAccoutInfos, false);

            return ReturnedUsersData(model, true);
        }

        /// <summary>
        /// isNamedUser picks which kind of account the helper looks up. It must match the flag
        /// later passed to ExecuteAuditingAfterDeleteAccounts so that the snapshot and the event
        /// type agree.
        /// </summary>
        private List<AuditAccountInfoModel> ExecuteAuditingBeforeDeleteAccounts(List<AccountIdentity> accounts, bool isNamedUser)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return AuditAccoutInfoHelper.GetAuditAccountInfosForDeleteAccounts(accounts, isNamedUser);
            }

            return new List<AuditAccountInfoModel>();
        }

        /// <summary>
        /// Routes the snapshot to NamedUserDeleteBulk for forms users or to ParticipantDeleteBulk
        /// for participants.
        /// </summary>
        private void ExecuteAuditingAfterDeleteAccounts(List<AuditAccountInfoModel> accountInfoList, bool isNamedUser)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            if (isNamedUser)
            {
                FormsAuditEventFactory.NamedUserDeleteBulk(
                    HttpContext.Request.UserAgent,
                    HttpContext.User.Identity,
                    accountInfoList).Record();
            }
            else
            {
                FormsAuditEventFactory.ParticipantDeleteBulk(
                    HttpContext.Request.UserAgent,
                    HttpContext.User.Identity,
                    accountInfoList).Record();
            }
        }

        /// <summary>
        ///  API for modify participant workflow view mode
        /// </summary>
        /// <param name="account"></param>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult EditParticipant(cf_v_user_group_in_role account, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    FormsErrorCode error = ex.GetErrorCode();
                    if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                    {
                        // On a refused edit only the posted sid is known, so the failure event
                        // carries no name, email or display name.
                        AuditAccountInfoModel auditAccountInfo = new AuditAccountInfoModel()
                        {
                            Sid = account.Sid
                        };
                        FormsAuditEventFactory.ParticipantSettingsChange(
                            HttpContext.Request.UserAgent,
                            HttpContext.User.Identity,
                            auditAccountInfo).RecordFailure(error);
                    }
                }

                throw;
            }

            // Starts as an empty model so a valid object exists even when logging is off. The
            // helper replaces it through ref only when logging is enabled.
            AuditAccountInfoModel oldAuditAccoutInfo = new AuditAccountInfoModel();
            // The stored row is read before EditParticipant runs, so the old values are captured
            // ahead of the change.
            ExecuteAuditingBeforeEditParticipant(account.Id, ref oldAuditAccoutInfo);

            var model = new AuthorizationViewModel(-1);
            model.EditParticipant(account);
            model.GetLDAPAndParticipantUsers(filter, sort, offset, limit, include);

            // Reads the same account id again after the edit, so the event pairs the values before
            // and after the edit.
            ExecuteAuditingAfterEditParticipant(account.Id, oldAuditAccoutInfo);

            return ReturnedUsersData(model, true);
        }

        /// <summary>
        /// ref lets this helper swap in a new object that the caller then passes on to
        /// ExecuteAuditingAfterEditParticipant.
        /// </summary>
        private void ExecuteAuditingBeforeEditParticipant(int accountId, ref AuditAccountInfoModel oldAuditAccoutInfo)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                cf_users account = cf_users.GetSingleUserById(FormsAppContext.Current, accountId);
                oldAuditAccoutInfo = new AuditAccountInfoModel()
                {
                    Sid = account.sid,
                    Name = account.username,
                    Email = account.email,
                    DisplayName = account.displayname,
                };
            }
        }

        private void ExecuteAuditingAfterEditParticipant(int accountId, AuditAccountInfoModel oldAuditAccoutInfo)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                // Re-reads the row after EditParticipant has saved it, giving the new values for
                // the settings-change event.
                cf_users account = cf_users.GetSingleUserById(FormsAppContext.Current, accountId);
                AuditAccountInfoModel newAuditAccoutInfo = new AuditAccountInfoModel()
                {
                    Sid = account.sid,
                    Name = account.username,
                    Email = account.email,
                    DisplayName = account.displayname
                };
                FormsAuditEventFactory.ParticipantSettingsChange(
                    HttpContext.Request.UserAgent,
                    HttpContext.User.Identity,
                    oldAuditAccoutInfo,
                    newAuditAccoutInfo).Record();
            }
        }

        /// <summary>
        ///  API for modify access to "Selected Business Process" (workflow view mode) or "All" (administer view mode)
        /// </summary>
        /// <param name="accounts"></param>
        /// <param name="option"></param>
        /// <param name="filter"></param>
        /// <param name="sort"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <param name="include"></param>
        /// <returns></returns>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult ChangeRoles(List<cf_v_user_group_in_role> accounts, int bussinessProcessId, int option = 0, string filter = "", string sort = "name_asc", int offset = 0, int limit = 0, string include = "user,group")
        {
            // Options outside 0 to 4 are refused with a no-authority error before the authority
            // check runs, so an out-of-range option is never audited.
            if (option < 0 || option > 4)
                throw LFFormsExceptionFactory.Current.NoAuthorityError();

            try
            {
                CheckAuthority();
            }
            catch (LFFormsException ex)
            {
                FormsErrorCode error = ex.GetErrorCode();
                if (error == FormsErrorCode.ERR_INSUFFICIENT_LICENSED_PARTICIPANT)
                {
                    AuditAccountRoleChangeFail(accounts, error);
                }

                throw;
            }

            // Maps the option to a role id: 0 gives 2, 1 gives 4, 2 gives 6, and the still-valid 3
            // and 4 both give 0.
            int roleId = 0;
            switch (option)
            {
                case 0: roleId = 2; break;
                case 1: roleId = 4; break;
                case 2: roleId = 6; break;
                default: roleId = 0; break;
            }

            // A direct cast, so a request whose identity is not an ObnevioIdentity throws
            // InvalidCastException here.
            int myUserid = ((ObnevioIdentity)HttpContext.User.Identity).UserId;
            // This guard only applies when exactly one account is posted and it is a user. When
            // that user's id equals the caller's, the method replies with status "error" and a
            // message, and nothing is changed or audited.
            if (accounts.Count == 1 && !accounts.First().IsGroup)
            {
                var fuser = accounts.First();
                if (myUserid == fuser.Id)
                {
                    // This reply uses the string "error" as its status, unlike the numeric status
                    // that ReturnedUsersData sends.
                    return JsonContent(new JavaScriptSerializer().Serialize(new { status = "error", message = FormsResource.Properties.Resources.STR_ERR_MODIFY_SELF_ACCESS }));
                }
            }

            List<AuditAccountInfoModel> accountInfoList = new List<AuditAccountInfoModel>();
            // Each posted account is refilled from the database, so the posted values other than
            // Id and IsGroup are replaced with stored ones and RoleId is set to the target role.
            foreach (var account in accounts)
            {
                if (!account.IsGroup)
                {
                    cf_users user = _UserRepo.GetSingleUserById(account.Id);
                    account.IsActivated = user.is_activated == 1;
                    account.Name = user.username;
                    account.IsGroup = false;
                    // IsWinAccount is true for both Windows and AD user types.
                    account.IsWinAccount = user.user_type == UserType.WINDOWS_USER || user.user_type == UserType.AD_USER;//true for both windows user and LDAP
                    account.IsParticipant = false;
                    // A missing raw display name becomes an empty string, so RDN is never null.
                    account.RDN = user.GetRawDisplayName() ?? "";
                    account.Sid = user.sid;
                    account.Email = user.email;
                    account.Password = user.password;
                    account.RoleId = roleId;

                    // Only the first tenant mapping is used. Its id becomes UniqueId when the
                    // mapping has a role or a nonzero tenant user id.
                    cf_tenant_user_mapping tuMapping = user.cf_tenant_user_mapping.FirstOrDefault();
                    if (tuMapping != null && (tuMapping.cf_roles != null || tuMapping.cf_tenant_user_id != 0))
                    {
                        account.UniqueId = tuMapping.cf_tenant_user_id;
                    }

                    // The current role id comes from the mapping's role and falls back to 0 when
                    // there is no mapping or no role. It is captured before
                    // SaveRolesForUserAndGroup changes it.
                    int? oldRoleId = tuMapping?.cf_roles?.role_id;
                    ExecuteAuditingBeforeChangeRoles(account, AuditAccountType.User, oldRoleId ?? 0, ref accountInfoList);
                }
                else
                {
                    // Groups follow the same refill as users, but get no email or password, and
                    // IsWinAccount is true when group_type is "W".
                    cf_usergroups group = cf_usergroups.GetGroupById(FormsAppContext.Current, account.Id);
                    account.IsActivated = group.is_activated == 1;
                    account.Name = group.full_group_name;
                    account.IsGroup = true;
                    account.IsWinAccount = group.group_type == "W";
                    account.IsParticipant = false;
                    account.RDN = group.friendly_name ?? "";
                    account.Sid = group.sid;
                    account.RoleId = roleId;

                    cf_tenant_group_mapping tgMapping = group.cf_tenant_group_mapping.FirstOrDefault();
                    // Same rule as for users: the first group mapping gives UniqueId when it has a
                    // role or a nonzero tenant group id.
                    if (tgMapping != null && (tgMapping.cf_roles != null || tgMapping.tenant_group_id != 0))
                    {
                        account.UniqueId = tgMapping.tenant_group_id;
                    }

                    int? oldRoleId = tgMapping?.cf_roles?.role_id;
                    ExecuteAuditingBeforeChangeRoles(account, AuditAccountType.Group, oldRoleId ?? 0, ref accountInfoList);
                }
            }

            // The model receives the business process id and the refilled accounts, which now
            // carry the target RoleId. SaveRolesForUserAndGroup is passed the acting user's id.
            var model = new AuthorizationViewModel(bussinessProcessId, accounts);
            model.SaveRolesForUserAndGroup(myUserid);
            model.GetLFAuthorizedUsersAndGroups(filter, sort, offset, limit, include);

            // Runs after the save and reload so each new role can be read from the RoleId on the
            // refilled accounts.
            ExecuteAuditingAfterChangeRoles(accountInfoList, accounts);

            return ReturnedUsersData(model, false);
        }

        /// <summary>
        /// Adds one entry for each account with only OldRole filled in. NewRole is filled in later
        /// by ExecuteAuditingAfterChangeRoles. The list is left untouched when logging is off.
        /// </summary>
        private void ExecuteAuditingBeforeChangeRoles(cf_v_user_group_in_role account, AuditAccountType accountType, int roleId, ref List<AuditAccountInfoModel> accountInfoList)
        {
            if (FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                AuditAccountInfoModel auditAccountInfoModel = new AuditAccountInfoModel()
                {
                    Name = account.Name,
                    Type = accountType,
                    Sid = account.Sid,
                    SystemRoleChanges = new AuditSystemRoleChanges()
                    {
                        OldRole = AuditAccountInfoModel.GetSystemRoleByRoleId(roleId),
                    },
                };
                accountInfoList.Add(auditAccountInfoModel);
            }
        }

        private void ExecuteAuditingAfterChangeRoles(List<AuditAccountInfoModel> accountInfoList, List<cf_v_user_group_in_role> accounts)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            accountInfoList.ForEach(acInfo =>
            {
                // Each entry is matched back to its account by Sid and takes that account's
                // RoleId. For example, option 1 sets RoleId 4, so NewRole becomes
                // GetSystemRoleByRoleId(4).
                acInfo.SystemRoleChanges.NewRole = AuditAccountInfoModel.GetSystemRoleByRoleId(accounts.Find(ac => ac.Sid == acInfo.Sid).RoleId);
            });

            FormsAuditEventFactory.RoleChangeBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                accountInfoList).Record();
        }

        /// <summary>
        /// Records a failed role change for the posted accounts. Names and sids are read from the
        /// database by id, and no old or new role is included.
        /// </summary>
        private void AuditAccountRoleChangeFail(List<cf_v_user_group_in_role> accounts, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            List<AuditAccountInfoModel> accountInfoModels = new List<AuditAccountInfoModel>();
            foreach (var account in accounts)
            {
                if (!account.IsGroup)
                {
                    cf_users user = _UserRepo.GetSingleUserById(account.Id);
                    accountInfoModels.Add(new AuditAccountInfoModel()
                    {
                        Name = user.username,
                        Type = AuditAccountType.User,
                        Sid = user.sid
                    });
                }
                else
                {
                    cf_usergroups group = cf_usergroups.GetGroupById(FormsAppContext.Current, account.Id);
                    accountInfoModels.Add(new AuditAccountInfoModel()
                    {
                        Name = group.full_group_name,
                        Type = AuditAccountType.Group,
                        Sid = group.sid
                    });
                }
            }

            FormsAuditEventFactory.RoleChangeBulk(
                HttpContext.Request.UserAgent,
                HttpContext.User.Identity,
                accountInfoModels).RecordFailure(errorCode);
        }
    }
}
