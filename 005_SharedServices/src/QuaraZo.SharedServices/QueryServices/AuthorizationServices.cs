using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// What the signed-in user may do with dashboards and reports, and the checks that stop a request the user has no right to.
    /// </summary>
    public class AuthorizationServices : ApiQueryServices
    {
        public AuthorizationServices(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        public AuthorizationServices(IEntityContext appContext, ObnevioIdentity currentUser) : base(appContext, currentUser)
        {
        }

        /// <summary>
        /// The user's rights on the metrics: an administrator of them is a data administrator of the whole system or of
        /// at least one business process of the tenant.
        /// </summary>
        public MetricsAuthorizationsDC GetMetricsAuthorizations()
        {
            var roles = LfFormsRoles.Current.GetRoles(_WebApiContext.AppContext);
            return new MetricsAuthorizationsDC
            {
                isAdmin = roles.DoesHasRole(FormsSystemRole.MONITOR_INSTANCES_ROLE)
                    || roles.BusinessProcessRoles.Values.Any(r => (r & FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE) == FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE)
            };
        }

        /// <summary>
        /// The user's right on the business process's dashboard of <paramref name="dashboardType"/>: setting its security
        /// for an administrator of the process, viewing it and keeping one's marks on it (Modify) for the users and groups
        /// in the dashboard's security list, none else.
        /// </summary>
        public AuthorizationDC GetDashboardAuthorization(DashboardType dashboardType, int bpid)
        {
            var authorization = new AuthorizationDC { AccessType = AccessType.None, DeniedError = FormsErrorCode.N_AccessDashboardDenied };
            var dashboard = _WebApiContext.DashboardRepository.GetDashboardByBpid(bpid, dashboardType);
            if (dashboard == null)
            {
                return authorization;
            }
            if (LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE, bpid))
            {
                authorization.AccessType = AccessType.SetSecurity;
                authorization.PerfDashboardAccess = dashboardType == DashboardType.PerformanceDashboard;
                return authorization;
            }
            int userId = _WebApiContext.CurrentLogonUserStub.UserId;
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            var groupIds = GetGroupIds();
            if (db.dashboard_security.Any(s => s.dash_id == dashboard.id && ((s.type == 0 && s.user_group_id == userId) || (s.type == 1 && groupIds.Contains(s.user_group_id)))))
            {
                authorization.AccessType = AccessType.Modify;
            }
            return authorization;
        }

        /// <summary>
        /// The user's right on the saved report <paramref name="viewId"/>: administering it for a user who may monitor the
        /// instances of every process the report covers, viewing it for the users and groups in the report's security list, none else (nor
        /// for a report that is gone).
        /// </summary>
        public AuthorizationDC GetReportAuthorization(int viewId)
        {
            var authorization = new AuthorizationDC { AccessType = AccessType.None, DeniedError = FormsErrorCode.AccessDenied };
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            var view = db.cf_view_profile_by_bp.Include("cf_business_processes").Include("cf_view_security").FirstOrDefault(v => v.view_id == viewId && !v.is_deleted);
            if (view == null)
            {
                return authorization;
            }
            var bpIds = view.cf_business_processes.Where(b => b.is_deleted != 1).Select(b => b.bp_id).ToList();
            if (bpIds.Any() && bpIds.All(bpid => LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, bpid)))
            {
                authorization.AccessType = AccessType.Admin;
                return authorization;
            }
            var groupIds = GetGroupIds();
            int userId = _WebApiContext.CurrentLogonUserStub.UserId;
            if (view.cf_view_security.Any(s => (s.type == 0 && s.user_group_id == userId) || (s.type == 1 && groupIds.Contains(s.user_group_id))))
            {
                authorization.AccessType = AccessType.ViewAccess;
            }
            return authorization;
        }

        /// <summary>
        /// The user's right on the schedule <paramref name="schedulingId"/> of the report <paramref name="view"/>: all of them for
        /// an administrator of the report; changing it for its creator while the creator may view the report; none else.
        /// </summary>
        public AuthorizationDC GetScheduleAuthorization(int schedulingId, cf_view_profile_by_bp view)
        {
            var authorization = new AuthorizationDC { AccessType = AccessType.None, DeniedError = FormsErrorCode.ERR_AUTH };
            var report = view == null ? authorization : GetReportAuthorization(view.view_id);
            if (report.AccessType >= AccessType.Manage)
            {
                authorization.AccessType = AccessType.Manage;
            }
            else if (report.AccessType >= AccessType.View && _WebApiContext.ReportSchedulingRepository.GetScheduleCreatorSnapshot(schedulingId)?.sid == _WebApiContext.CurrentLogonUserStub.SID)
            {
                authorization.AccessType = AccessType.Edit;
            }
            return authorization;
        }

        /// <summary>
        /// The user's right on the snapshot <paramref name="srId"/>: administering it (renaming, sharing, deleting) for its creator and
        /// for a user who may monitor the instances of every process it covers, viewing it for the users and groups it is shared with,
        /// none else (nor for a snapshot that is gone).
        /// </summary>
        public AuthorizationDC GetStaticReportAuthorization(int srId)
        {
            var authorization = new AuthorizationDC { AccessType = AccessType.None, DeniedError = FormsErrorCode.FORBIDDEN_ACTION };
            var report = _WebApiContext.StaticReportRepository.GetStaticReportInstance(srId);
            if (report == null)
            {
                return authorization;
            }
            var bpIds = report.static_report_process_mapping.Select(m => m.bp_id).ToList();
            if (report.created_by_sid == _WebApiContext.CurrentLogonUserStub.SID
                || (bpIds.Any() && bpIds.All(bpid => LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.MONITOR_INSTANCES_ROLE, bpid))))
            {
                authorization.AccessType = AccessType.WRITE;
            }
            else if (LfFormsRoles.Current.HasSrInstanceViewAccess(_WebApiContext.AppContext, srId))
            {
                authorization.AccessType = AccessType.READ;
            }
            return authorization;
        }

        /// <summary>The ids of the signed-in user's active groups.</summary>
        private List<int> GetGroupIds()
        {
            var identity = LfFormsRoles.Current.GetObnevioIdentity();
            var groupSids = (identity?.GroupSidList ?? Enumerable.Empty<string>()).ToList();
            return _WebApiContext.AppContext.GetPersistenceContext().cf_usergroups.Where(g => g.is_activated != 0 && groupSids.Contains(g.sid)).Select(g => g.group_id).ToList();
        }

        /// <summary>Whether the user is a data administrator of every business process of <paramref name="bpIds"/> (and of at least one).</summary>
        public bool IsDataAdmin(List<int> bpIds)
        {
            return bpIds.Any() && bpIds.All(bpid => LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsBusinessProcessRole.DataAdmin, bpid));
        }

        /// <summary>Stops the request (with the authorization's error) unless the right is at least <paramref name="required"/>.</summary>
        public void CheckAuthorization(AuthorizationDC authorization, AccessType required)
        {
            if (authorization == null || authorization.AccessType < required)
            {
                throw LFFormsExceptionFactory.Current.NewException(authorization == null ? FormsErrorCode.AccessDenied : authorization.DeniedError);
            }
        }
    }
}
