/*
 * Serves web API endpoints for looking up user and group accounts, reading the caller's session
 * timeout state, and viewing or triggering group membership sync. Each account endpoint builds a
 * UserServices from the requested modes and field lists, then asks it for users, groups or both.
 * The two list endpoints merge the user and group results, sort them by display name and cap them
 * at the limit. The admin-only endpoints check the application-admin role and throw before doing
 * any work. Sync status and sync triggers go through a routing engine service proxy, and
 * successful and refused triggers are audited.
 */
using E_Forms.Classes;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.HelperClasses;
using Forms.Auditing;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using FormsResource;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.CommonServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel;
using System.IdentityModel.Services;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Web;
using System.Web.Http;
using System.Web.Optimization;
using System.Web.Security;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class AccountController : MainController
    {
        [HttpGet]
        [Route("webapi/v{version}/account")]
        public object Get(
            string mode = "all", string user_fields = "all",
            string draftMode = "none", string draft_fields = "all", string draft_sort = "date_des",
            string teamMode = "none", string team_fields = "all",
            string filter = "", string userTypeFilter = "", string groupTypeFilter = "", string idFilter = "", string excludeIds = "", string workerResumeMode = "none",
            string workerResume_fields = "resumeId,workerInstanceId",
            string teamFilter = "", int limit = -1, int offset = 0, string sort = "displayname_asc", int accountType = -1)
        {
            // A comma-separated string such as "a,b" becomes ["a","b"]; an empty filter gives null
            // rather than an empty list.
            List<string> idList = string.IsNullOrEmpty(idFilter) ? null : idFilter.Split(',').ToList();
            List<string> excludeIdList = string.IsNullOrEmpty(excludeIds) ? null : excludeIds.Split(',').ToList();

            AccountDCListResponse res = new AccountDCListResponse();
            List<AccountDC> accountList = new List<AccountDC>();
            // The last argument is the total count mode, which the GET endpoint always passes as
            // "hide".
            UserServices services = new UserServices(_WebApiContext, mode, user_fields, draftMode, draft_fields, teamMode, team_fields, workerResumeMode, workerResume_fields, "hide");

            // accountType -1 (the default) fetches both users and groups, 0 fetches only users and
            // 1 only groups; any other value also fetches both.
            if (accountType != 1)
            {
                // get user requests
                var usersInfo = services.GetUserAccountDC(filter, userTypeFilter, teamFilter, draft_sort, limit, offset, sort, idList, excludeIdList, false, true);
                accountList.AddRange(usersInfo.AccountDCList);
            }

            if (accountType != 0)
            {
                // get group requests
                var groupsInfo = services.GetGroupAccountDC(filter, teamFilter, sort, limit, offset, idList, excludeIdList, groupTypeFilter, true);
                accountList.AddRange(groupsInfo.AccountDCList);

            }
            // Users and groups are each limited and offset separately, so the merged list can hold
            // up to twice the limit. For example, with limit 10, 10 users and 6 groups give 16
            // entries, and only the first 10 by display name are returned.
            accountList = limit != -1 ? accountList.OrderBy(a => a.DisplayName).Take(limit).ToList() : accountList.OrderBy(a => a.DisplayName).ToList();
            res.AccountDCList = accountList;
            return res;
        }

        [HttpPost]
        [Route("webapi/v{version}/account")]
        public object GetViaPost([FromBody] AccountRequestParameter parameter)
        {
            // Defaults are applied before any parameter value is handed to UserServices.
            parameter.SetDefaults();

            AccountDCListResponse res = new AccountDCListResponse();
            List<AccountDC> accountList = new List<AccountDC>();

            UserServices services = new UserServices(_WebApiContext,
                parameter.mode, parameter.userFields, parameter.draftMode, parameter.draftFields, parameter.teamMode,
                parameter.teamFields, parameter.workerResumeMode, parameter.workerResumeFields, parameter.totalCountMode);

            var totalCount = 0;
                
            // If accountType is still null here, GetValueOrDefault yields 0, which means users
            // only.
            if (parameter.accountType.GetValueOrDefault() != 1)
            {
                // Exact matching is used only when the caller asked for users alone.
                var isExactSearch = parameter.accountType.GetValueOrDefault() == 0;
                // Convert.ToInt32(true) is 1, so fuzzy search is on only when fuzzySearch equals
                // 1.
                var isFuzzySearch = parameter.fuzzySearch == Convert.ToInt32(true);
                // get user requests
                var userAccountResponse = services.GetUserAccountDC(parameter.filter, parameter.userTypeFilter, parameter.teamFilter, parameter.draftSort, parameter.limit.GetValueOrDefault(), parameter.offset, parameter.sort, parameter.idFilter, parameter.excludeIds, isExactSearch, isFuzzySearch);
                accountList.AddRange(userAccountResponse.AccountDCList);

                // Null counts are skipped rather than treated as zero; 42 users plus 5 groups give
                // a total of 47.
                if (userAccountResponse.TotalCount != null)
                {
                    totalCount += userAccountResponse.TotalCount.Value;
                }
            }

            if (parameter.accountType.GetValueOrDefault() != 0)
            {
                // get group requests
                var groupAccountResponse = services.GetGroupAccountDC(parameter.filter, parameter.teamFilter, parameter.sort, parameter.limit.GetValueOrDefault(), parameter.offset, parameter.idFilter, parameter.excludeIds, parameter.groupTypeFilter, parameter.fuzzySearch == Convert.ToInt32(true));
                accountList.AddRange(groupAccountResponse.AccountDCList);
                if (groupAccountResponse.TotalCount != null)
                {
                    totalCount += groupAccountResponse.TotalCount.Value;
                }
            }

            // The comparison ignores case; for any mode other than "show", TotalCount is left
            // unset on the response.
            if (parameter.totalCountMode.ToLower() == "show")
            {
                res.TotalCount = totalCount;
            }

            // A limit of -1 means no cap, and the merged list is only sorted by display name.
            accountList = parameter.limit == -1
                ? accountList.OrderBy(a => a.DisplayName).ToList()
                : accountList.OrderBy(a => a.DisplayName).Take(parameter.limit.GetValueOrDefault()).ToList();
            res.AccountDCList = accountList;
            return res;
        }

        [HttpPost]
        [Route("webapi/v{version}/account/list")]
        public object GetAccountListByPost([FromBody] AccountRequestParameter parameter)
        {
            // The admin check runs before SetDefaults and before any query is built.
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ApplicationAdmin))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserCannotViewUsersGroupsPage);
            }
            parameter.SetDefaults();
            UserServices services = new UserServices(_WebApiContext,
                parameter.mode, parameter.userFields, parameter.draftMode, parameter.draftFields, parameter.teamMode,
                parameter.teamFields, parameter.workerResumeMode, parameter.workerResumeFields, parameter.totalCountMode);
            // Users and groups come back from a single service call, so this endpoint does no
            // local merge or trimming.
            return services.GetUserAndGroupAccountDC(parameter.filter, parameter.userTypeFilter, parameter.groupTypeFilter, parameter.teamFilter, parameter.draftSort, parameter.limit.GetValueOrDefault(), parameter.offset, parameter.sort);
        }

        [HttpGet]
        [Route("webapi/v{version}/account/single")] // sid can be a user's or a group's
        public object GetAccount(
            string sid,
            string mode = "all", string user_fields = "all",
            string teamMode = "none", string team_fields = "all")
        {
            // Draft and worker-resume data are turned off and the total count is hidden for
            // single-account lookups.
            UserServices services = new UserServices(_WebApiContext, mode, user_fields, "none", "", teamMode, team_fields, "none", "", "hide");
            return services.GetSingleAccount(sid);
        }
 

        [HttpGet]
        [Route("webapi/v{version}/account/timeout")]
        public object GetRemainingTimeoutTime()
        {
            RemainingTimeoutTimeDC retVal = new RemainingTimeoutTimeDC();
            // Timeout and auto-save settings are filled in whether or not a session is found.
            retVal.Timeout = FormsAppContext.Current.OptionRepository.GetTimeoutInMinutes(true);
            retVal.AutoSaveDraft = FormsAppContext.Current.OptionRepository.GetTimeoutAutoSaveDraft();
            // These defaults are returned as they are when the identity has no matching session
            // record.
            retVal.StillConnected = false;
            retVal.RemainingTime = -1;

            // The as-cast yields null for any other identity type, which leads to the
            // AuthenticationRequired exception below.
            ObnevioIdentity identity = HttpContext.Current.User.Identity as ObnevioIdentity;
            if (identity != null)
            {
                cf_sessions session = cf_sessions.GetByAuthCode(FormsAppContext.Current, identity.AuthenticationCode);
                if (session != null)
                {
                    retVal.StillConnected = true;
                    // The remaining seconds are worked out from the session's last_active time.
                    retVal.RemainingTime = FormsAppContext.Current.OptionRepository.GetRemainingTimeoutInSeconds(session.last_active);
                }
            }
            else
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AuthenticationRequired);
            }

            return retVal;
        }

        /// <summary>
        /// Gets the group information for members page
        /// </summary>
        /// <param name="id">the group id</param>
        /// <param name="user_fields">user fields</param>
        /// <param name="filter">filter</param>
        /// <param name="limit">no of items</param>
        /// <param name="offset">start index</param>
        /// <param name="sort">sort order</param>
        /// <returns>the group information for members page</returns>
        [HttpGet]
        [Route("webapi/v{version}/account/groupinfo")]
        public object GetGroupInfo(int id,
            string user_fields = "all",
            string filter = "",
            int limit = 20,
            int offset = 0,
            string sort = "displayname_asc")
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ApplicationAdmin))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserCannotViewUsersGroupsPage);
            }

            // The group info view always shows the total count, so member lists can be paged.
            UserServices services = new UserServices(_WebApiContext, "all", user_fields, "none", "", "none", "", "none", "", "show");
            return services.GetGroupInfoDC(id, filter, limit, offset, sort);
        }

        /// <summary>
        /// Gets the group sync job status.
        /// </summary>
        /// <returns>The group sync job status.</returns>
        [HttpGet]
        [Route("webapi/v{version}/account/groupsyncstatus")]
        public object GetGroupSyncStatus()
        {
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ApplicationAdmin))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.UserCannotViewUsersGroupsPage);
            }

            var routingService = new FormsModel.SharedContracts.RoutingEngineServiceProxy();
            // The sync status value is turned into a lowercase string and wrapped in a data
            // contract response.
            return new DataContractResponse<string>(routingService.GetSyncStatus().ToString().ToLower());
        }

        /// <summary>
        /// Triggers a group sync for one group or for all groups
        /// </summary>
        /// <param name="groupSid">Sid used to sync a group, or null to sync all</param>
        [HttpPost]
        [Route("webapi/v{version}/account/syncgroup")]
        public void TriggerGroupSync(string groupSid)
        {
            // Check that the user is an app admin
            if (!LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.ApplicationAdmin))
            {
                var errorCode = FormsErrorCode.UserCannotViewUsersGroupsPage;
                // The refused trigger is audited before the exception is thrown.
                AuditTeamHelper.AuditSynchronizeGroupMembersTriggerFail(_WebApiContext.AppContext, groupSid, errorCode);
                throw LFFormsExceptionFactory.Current.NewException(errorCode);
            }

            var routingService = new FormsModel.SharedContracts.RoutingEngineServiceProxy();
            /* If we don't have a specific group Sid then
             * sync all the groups
             */
            if (string.IsNullOrEmpty(groupSid) || groupSid.ToLower() == "all")
            {
                // No Sid so sync all
                routingService.SyncGroupMembers(null);

                // Log the trigger
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    var groupType = AuditSynchronizeGroupType.All;
                    // The audit event records the caller's user agent and identity, and marks the
                    // sync as covering all groups.
                    var auditEetrievalGroupTeamHistory = FormsAuditEventFactory.SynchronizeGroupMembersTrigger(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        groupType);
                    auditEetrievalGroupTeamHistory.Record();
                }
            }
            else
            {
                // see if the Sid passed corresponds to an actual group
                var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, groupSid);
                // Only an existing group whose is_activated flag is 1 can be synced; any other
                // sid, including an unknown one, raises TriggerSyncInvalidSidProvided with that
                // sid.
                if (group != null && group.is_activated == 1)
                {
                    // Found an active group matching the Sid so sync it.
                    routingService.SyncGroupMembers(new []{ groupSid });
                
                    // Log the trigger
                    if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                    {
                        var groupType = AuditSynchronizeGroupType.Single;
                        // Unlike the all-groups event, the single-group event also records the
                        // group's full name.
                        var auditEetrievalGroupTeamHistory = FormsAuditEventFactory.SynchronizeGroupMembersTrigger(
                            HttpContext.Current.Request.UserAgent,
                            HttpContext.Current.User.Identity,
                            groupType,
                            group.full_group_name);
                        auditEetrievalGroupTeamHistory.Record();
                    }

                }
                else
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TriggerSyncInvalidSidProvided, groupSid);
                }
            }
        }
    }
}
