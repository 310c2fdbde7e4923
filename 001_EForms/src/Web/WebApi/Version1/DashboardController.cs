/*
 * Exposes dashboard HTTP actions: a paged dashboard listing, toggling a dashboard's favorite flag,
 * and reading or replacing the accounts that can view a dashboard. Each action that targets one
 * dashboard first loads it and checks the caller's access through its type and business-process id
 * before changing anything. Replacing viewers snapshots the current viewer list, writes the new
 * list, updates the owning process's metadata, commits, and then audits the granted and revoked
 * accounts. An access-denied attempt audits the grants and revokes that were requested, then
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using E_Forms.WebApi.Version1.Controllers;
using E_Forms.WebApi.Version1.DataContractServices;
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using E_Forms.Infrastructure;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Dashboard endpoints built on the shared MainController context, whose repositories and app
    /// context all actions here use.
    /// </summary>
    public class DashboardController : MainController
    {
        /// <summary>
        /// Lists dashboards through DashboardServices; the default sort puts favorites first and
        /// the response includes the dashboard list and total count.
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public DashboardDCListResponse Get(string filterByDashboard, string filterByProcess, string sortBy = "isFavorite_des", string thenSortBy = "", string include = "dashboards,totalCount", int limit = 20, int offset = 0)
        {
            // Negative paging values are clamped, so limit=-5, offset=-1 reaches the service as
            // limit=0, offset=0; values above zero are passed on unchanged.
            if (limit < 0)
            {
                limit = 0;
            }
            if (offset < 0)
            {
                offset = 0;
            }
            DashboardServices dashboardService = new DashboardServices(_WebApiContext, "all");
            return dashboardService.Get(filterByDashboard, filterByProcess, sortBy, thenSortBy, include, limit, offset);
        }

        // POST: api/Dashboard
        [ActionName("DefaultWebApiAction")]
        public void Post(int dashId)
        {
            // Requires Modify access on the dashboard before toggling its favorite state; Commit
            // persists the toggle only after the authorization check has passed.
            var dash = _WebApiContext.DashboardRepository.GetDashboardById(dashId);
            var dashboardType = dash.type;
            var authorizationService = new AuthorizationServices(_WebApiContext);
            var authorization = authorizationService.GetDashboardAuthorization(dashboardType, dash.bp_id);
            authorizationService.CheckAuthorization(authorization, QuaraZo.SharedServices.DataContracts.AccessType.Modify);

            DashboardServices dashboardService = new DashboardServices(_WebApiContext, "all");
            dashboardService.ToggleFavorite(dashId);
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// Returns the dashboard's current viewer accounts, converted to data contracts; reading
        /// them requires SetSecurity access, not just view access.
        /// </summary>
        [HttpGet]
        [ActionName("GetViewers")]
        public SecurityDCListResponse GetSecurity(int id)
        {
            var dash = _WebApiContext.DashboardRepository.GetDashboardById(id);
            var dashboardType = dash.type;
            var authorizationService = new AuthorizationServices(_WebApiContext);
            var authorization = authorizationService.GetDashboardAuthorization(dashboardType, dash.bp_id);
            authorizationService.CheckAuthorization(authorization, QuaraZo.SharedServices.DataContracts.AccessType.SetSecurity);

            SecurityDCListResponse response = new SecurityDCListResponse();
            var sec = _WebApiContext.DashboardRepository.GetSecurity(id);
            var dashboardSecurityService = new DashboardSecurityService();
            response.ViewerList = dashboardSecurityService.ConvertToDC(sec);
            return response;
        }

        /// <summary>
        /// Replaces the dashboard's viewer list with the posted one and audits the resulting grants
        /// and revokes.
        /// </summary>
        [HttpPost]
        [ActionName("SetViewers")]
        public void SetSecurity(int id, [FromBody] SecurityDCList viewers)
        {
            // Check authorization.
            var dash = _WebApiContext.DashboardRepository.GetDashboardById(id);
            var dashboardType = dash.type;
            var authorizationService = new AuthorizationServices(_WebApiContext);
            var authorization = authorizationService.GetDashboardAuthorization(dashboardType, dash.bp_id);

            // An access-denied failure is audited with the attempted changes before the exception
            // is rethrown; other failure codes are only rethrown.
            try
            {
                authorizationService.CheckAuthorization(authorization, QuaraZo.SharedServices.DataContracts.AccessType.SetSecurity);
            }
            catch (LFFormsException lfEx)
            {
                if (lfEx.GetErrorCode() == FormsErrorCode.AccessDenied)
                {
                    AuditFaliureSetSecurity(id, viewers, dash, FormsErrorCode.AccessDenied);
                }

                throw lfEx;
            }

            // Must run before UpdateSecurity: afterwards GetSecurity would return the new list and
            // the grant/revoke diff would be empty.
            var oldAccounts = AuditBeforeSetSecurity(id);

            var dashboardSecurityService = new DashboardSecurityService();
            List<cf_v_user_group_in_role> sec = dashboardSecurityService.ConvertToCF(viewers);
            _WebApiContext.DashboardRepository.UpdateSecurity(id, sec);

            // Both flags are combined so the owning business process records this as a forced
            // security change made inside a dashboard transaction, attributed to the current
            // user's id.
            var bpUpdateOption = cf_business_processes.UpdateOption.IsForceSecurityUpdate |
                                 cf_business_processes.UpdateOption.IsForceDashboardTransaction;
            _WebApiContext.BusinessProcessRepository.UpdateBpMetaData(dash.bp_id, ((QuaraZo.CommonUtils.ObnevioIdentity)HttpContext.Current.User.Identity).UserId, bpUpdateOption);
            _WebApiContext.AppContext.Commit();
            // Runs after Commit so the post-update snapshot reflects stored data.
            AuditAfterSetSecurity(oldAccounts, id, dash.bp_id);
        }

        /// <summary>
        /// Audits a denied viewer change by diffing the requested viewers against the current ones
        /// by SID. If current is {A,B} and requested is {B,C}, C is recorded as a failed grant and
        /// A as a failed revoke. Nothing is recorded when audit logging is off or the process is
        /// not found.
        /// </summary>
        private void AuditFaliureSetSecurity(int id, SecurityDCList viewers, dashboard dash, QuaraZo.CommonUtils.Exceptions.FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var bp = _BusinessProcessRepository.Find(dash.bp_id);
            if (bp != null)
            {
                var oldAccounts = AuditBeforeSetSecurity(id);
                // One id is shared by the grant and revoke events so the two records can be
                // correlated.
                var guid = Guid.NewGuid();
                // Requested entries carry only a SID and a type code, so names are looked up here:
                // "u" is a user (username), any other code a group (full group name).
                var grantAccessModels = viewers
                    .Where(v => oldAccounts.All(x => x.Sid != v.Sid)) // exclude the ones Already have Access Right
                    .Select(v =>
                {
                    var model = new AuditAccessRightModel
                    {
                        SID = v.Sid,
                        AccountType = v.Type == "u" ? AuditAccountType.User : AuditAccountType.Group,
                    };
                    if (v.Type == "u")
                    {
                        var user = cf_users.GetSingleUserBySid(_WebApiContext.AppContext, v.Sid);
                        model.Name = user.username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.Sid);
                        model.Name = group.full_group_name;
                    }

                    return model;
                })
                .ToList();

                // Current entries use IsGroup instead of a type code; the name is still looked up
                // by SID in the same way.
                var revokeAccessModels = oldAccounts
                    .Where(v => viewers.All(x => x.Sid != v.Sid)) // exclude the ones are still have Access Right
                    .Select(v =>
                    {
                        var model = new AuditAccessRightModel
                        {
                            SID = v.Sid,
                            AccountType = v.IsGroup ? AuditAccountType.Group: AuditAccountType.User,
                        };
                        if (!v.IsGroup)
                        {
                            var user = cf_users.GetSingleUserBySid(_WebApiContext.AppContext, v.Sid);
                            model.Name = user.username;
                        }
                        else
                        {
                            var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.Sid);
                            model.Name = group.full_group_name;
                        }

                        return model;
                    })
                    .ToList();

                // An event is written only when that list has entries, so a request identical to
                // the current list writes nothing.
                if (grantAccessModels.Count() > 0)
                {
                    // Grant Access Audit Event
                    FormsAuditEventFactory
                        .ProcessOverviewAccessRightsAddBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, bp.bp_id, bp.name, grantAccessModels, guid)
                        .RecordFailure(errorCode);
                }

                if (revokeAccessModels.Count() > 0)
                {
                    // Revoke Access Audit Event

                    FormsAuditEventFactory
                        .ProcessOverviewAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, bp.bp_id, bp.name, revokeAccessModels, guid)
                        .RecordFailure(errorCode);
                }
            }
        }

        /// <summary>
        /// Returns null when audit logging is off; AuditAfterSetSecurity also returns early in that
        /// case, so the null is never diffed.
        /// </summary>
        private List<cf_v_user_group_in_role> AuditBeforeSetSecurity(int id)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return null;
            }

            // Get current Access Right
            return _WebApiContext.DashboardRepository.GetSecurity(id).ToList();
        }

        /// <summary>
        /// Writes success audit events for the difference between the pre-update snapshot and the
        /// stored viewers.
        /// </summary>
        private void AuditAfterSetSecurity(List<cf_v_user_group_in_role> oldAccounts, int id, int bpId)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            // Read after commit, so this is the list that was actually saved.
            var newAccounts = _WebApiContext.DashboardRepository.GetSecurity(id).ToList();

            // Newly granted means the SID is in the new list but not in the old one; names come
            // straight from the security rows, so no user or group lookups are needed.
            var grantAccessModels = newAccounts
                .Where(v => !oldAccounts.Any(x => x.Sid == v.Sid))
                .Select(v =>
                {
                    var model = new AuditAccessRightModel
                    {
                        Name = v.Name,
                        SID = v.Sid,
                        AccountType = v.IsGroup ? AuditAccountType.Group : AuditAccountType.User
                    };

                    return model;
                })
                .ToList();

            // Revoked means the SID was in the old list but is not in the new one.
            var revokeAccessModels = oldAccounts
                .Where(v => !newAccounts.Any(x => x.Sid == v.Sid))
                .Select(v =>
                {
                    var model = new AuditAccessRightModel
                    {
                        Name = v.Name,
                        SID = v.Sid,
                        AccountType = v.IsGroup ? AuditAccountType.Group : AuditAccountType.User
                    };

                    return model;
                })
                .ToList();

            var guid = Guid.NewGuid();
            // Events are recorded only if the business process still resolves; otherwise the diff
            // is discarded.
            var bp = _BusinessProcessRepository.Find(bpId);
            if (bp != null)
            {
                if (grantAccessModels.Count() > 0)
                {
                    // Grant Access Audit Event
                    FormsAuditEventFactory
                        .ProcessOverviewAccessRightsAddBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, bp.bp_id, bp.name, grantAccessModels, guid)
                        .Record();
                }

                if (revokeAccessModels.Count() > 0)
                {
                    // Revoke Access Audit Event

                    FormsAuditEventFactory
                        .ProcessOverviewAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, bp.bp_id, bp.name, revokeAccessModels, guid)
                        .Record();
                }
            }
        }
    }
}
