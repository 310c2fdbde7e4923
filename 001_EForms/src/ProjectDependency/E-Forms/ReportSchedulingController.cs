/*
 * Serves the Web API actions for scheduled report emails: listing, marking favorites, saving a
 * schedule, reading it, changing who may see its snapshots, and bulk deletion. Each changing
 * action checks authorization first. On an ERR_AUTH denial it writes a failure audit event and
 * rethrows. Saves and viewer changes read the viewer list before the write and again after it, and
 * record the added and removed accounts under one shared action id. Each audit helper returns at
 * once when the audit event logger is disabled, and the before-snapshot then comes back null.
 */
using E_Forms.WebApi.Version1.QueryServices;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using FormsModel.SharedContracts;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class ReportSchedulingController : MainController
    {
        /// <summary>
        /// Lists schedules matching the search text across the given comma-separated fields, with
        /// paging and two sort keys. The "all" argument is passed to the query service unchanged.
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public ReportSchedulingDCListResponse Get(string search = "", string searchFields = "scheduling_name,created_by,report_name", string sortBy = "last_trigger_time_des", string thenSortBy = "", int limit = 20, int offset = 0)
        {
            // Negative paging values are clamped before the query. For example, limit = -5 and
            // offset = -1 reach the service as 0 and 0, while limit = 20 and offset = 40 pass
            // through unchanged.
            if (limit < 0)
                limit = 0;
            if (offset < 0)
                offset = 0;

            var ss = new QueryServices.ReportSchedulingServices(_WebApiContext, "all");
            return ss.GetReportScheduling(search, searchFields, limit, offset, sortBy, thenSortBy);
        }

        [HttpPost]
        [ActionName("SetFavorite")]
        public void SetFavorite(int schedulingId, bool isFav)
        {
            // The favorite flag is stored for the current logged-on user, so each user keeps their
            // own favorites for the same schedule.
            var ss = new QueryServices.ReportSchedulingServices(_WebApiContext, "all");
            ss.SetFavorite(_WebApiContext.CurrentLogonUserStub.UserId, schedulingId, isFav);
            // Commits the shared application context so that the favorite change made by the
            // service call is written.
            _WebApiContext.AppContext.Commit();
        }

        [ActionName("SaveSchedulingReportDefinition")]
        [System.Web.Http.HttpPost]
        public void SaveSchedulingReportDefinition(int viewId, int subViewId, [FromBody] ReportEmailSchedulingConfig schedulingConfig)
        {
            // A SchedulingId of zero means a new schedule, and any other value means an edit. This
            // flag picks both the audit event type and whether an old viewer list is read.
            var isEdit = schedulingConfig.SchedulingId != 0;
            try
            {
                // Saving requires Manage access on the report view, which is a higher bar than the
                // View default of CheckReportAuth.
                CheckReportAuth(viewId, AccessType.Manage);
            }
            catch (LFFormsException lffex)
            {
                if (lffex.GetErrorCode() == FormsErrorCode.ERR_AUTH)
                {
                    // Only an authorization denial is audited, with no old viewer list. The bare
                    // throw then rethrows the same exception, so any other error code leaves no
                    // audit record.
                    AuditReportScheduleCreateOrChange(schedulingConfig, isEdit, viewId, null, FormsErrorCode.ERR_AUTH);
                }
                throw;
            }

            var ischeduledReportServices = new ScheduledReportServices();
            ILfProfileService profileServices = new LfProfileServices();
            // For a new schedule the old viewer list stays empty, so the later diff reports every
            // saved viewer as added. For an edit it is read before the save, because after the
            // save only the new list exists.
            var oldAccounts = new List<AuthorizedViewer>();
            if (isEdit)
                oldAccounts = AuditBeforeReportScheduleAccessRight(schedulingConfig.SchedulingId);
            // No commit is made in this action; persisting the schedule is left to
            // TrySaveSchedule.
            ischeduledReportServices.TrySaveSchedule(profileServices, viewId, subViewId, schedulingConfig);
            // Runs after the save so that the diff inside it compares the pre-save viewers with
            // the stored post-save viewers.
            AuditReportScheduleCreateOrChange(schedulingConfig, isEdit, viewId, oldAccounts);
        }

        [ActionName("SetSnapshotVisibleTo")]
        [System.Web.Http.HttpPost]
        public void SetSnapshotVisibleTo(int viewId, int schedulingId, [FromBody] List<AuthorizedViewer> viewers)
        {
            try
            {
                // Changing snapshot visibility also requires Manage access on the view.
                CheckReportAuth(viewId, AccessType.Manage);
            }
            catch (LFFormsException lffex)
            {
                if (lffex.GetErrorCode() == FormsErrorCode.ERR_AUTH)
                {
                    // Nothing has been saved at this point, so the failure audit compares the
                    // requested viewers against the ones still stored.
                    AuditFaliureSetSnapshotVisibleTo(viewId, schedulingId, viewers, FormsErrorCode.ERR_AUTH);
                }
                throw lffex;
            }
         
            // Captures the current viewers before the write; this returns null when auditing is
            // off, and the audit call below then returns without using it.
            var oldAccounts = AuditBeforeReportScheduleAccessRight(schedulingId);
            var ischeduledReportServices = new ScheduledReportServices();
            var schedule = ischeduledReportServices.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedulingId);
            // The schedule is reloaded and saved again with only the viewer list replaced, keeping
            // its stored SubViewId instead of taking one from the request.
            ischeduledReportServices.SaveSchedulingReportDefinition(schedule, viewId, schedule.SubViewId, viewers);
            // A fresh action id groups the add and remove events written for this one change.
            AuditAfterSetSnapshotVisibleTo(oldAccounts, schedulingId, viewId, Guid.NewGuid());
        }

        [ActionName("GetSchedulingReportDefinition")]
        [System.Web.Http.HttpGet]
        public ReportEmailSchedulingConfig GetSchedulingReportDefinition(int viewId, int schedulingId)
        {
            // Both the view and the schedule are loaded before the check, but the schedule is
            // returned only if CheckScheduleAuth does not throw.
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            var ischeduledReportServices = new ScheduledReportServices();
            var schedule = ischeduledReportServices.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedulingId);
            // Uses the Edit default, so reading a definition needs the same level as editing it.
            CheckScheduleAuth(schedulingId, view);
            return schedule;
        }

        [ActionName("GetSnapshotVisibleTo")]
        [System.Web.Http.HttpGet]
        public List<AuthorizedViewer> GetSnapshotVisibleTo(int viewId, int schedulingId)
        {
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            // Authorization is checked before the viewer list is read, also at the Edit default
            // level.
            CheckScheduleAuth(schedulingId, view);
            var ischeduledReportServices = new ScheduledReportServices();
            var snapshotvisibleTo = ischeduledReportServices.GetSnapshotVisibleTo(_WebApiContext.AppContext, schedulingId);
            return snapshotvisibleTo;
        }

        [ActionName("DeleteSchedulingReports")]
        [System.Web.Http.HttpPost]
        public void DeleteSchedulingReports([FromBody] List<int> schedulingIds)
        {
            var ischeduledReportServices = new ScheduledReportServices();
            // Audit details are collected before anything is deleted, because names and process
            // data can only be read while the records still exist.
            var schedulingInfos = AuditBeforeReportScheduleDelete(schedulingIds);
            // Every existing schedule is authorized before any deletion begins. A single denied id
            // throws out of the loop and stops the whole batch before any trigger or record is
            // removed.
            foreach (var id in _WebApiContext.ReportSchedulingRepository.FilterExistingSchedules(schedulingIds))
            {
                var schedule = ischeduledReportServices.GetReportEmailSchedulingById(_WebApiContext.AppContext, id);
                var subViewId = schedule.SubViewId;
                var viewId = report_subview.GetReportSubView(_WebApiContext.AppContext, subViewId).view_id;
                var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
                try
                {
                    CheckScheduleAuth(id, view);
                }
                catch (LFFormsException lffex)
                {
                    if (lffex.GetErrorCode() == FormsErrorCode.ERR_AUTH)
                        AuditAfterReportScheduleDelete(schedulingInfos, FormsErrorCode.ERR_AUTH);
                    throw;
                }
            }

            // A second pass over existing ids removes the routing engine triggers. It runs only
            // after the whole batch has passed authorization.
            foreach (var id in _WebApiContext.ReportSchedulingRepository.FilterExistingSchedules(schedulingIds))
            {
                // A new proxy is created for each id, and whether the engine is running is asked
                // again each time. An id of 0 is never sent to the engine.
                IRoutingEngineServiceProxy routingEngineProxy = new RoutingEngineServiceProxy();
                if (routingEngineProxy.IsRoutingEngineRunning() && id != 0)
                    routingEngineProxy.DeleteScheduledEmailTrigger(id);
            }

            // The delete receives the original id list, not the filtered one. The commit follows,
            // and the success audit is written only after the commit returns.
            new ReportEmailSchedulingConfig().DeleteReportEmailSchedulings(_WebApiContext.AppContext, schedulingIds);
            _WebApiContext.AppContext.Commit();
            AuditAfterReportScheduleDelete(schedulingInfos);
        }

        /// <summary>
        /// The current HTTP user must be an ObnevioIdentity, or the cast throws
        /// InvalidCastException. Callers treat an LFFormsException with ERR_AUTH from this check as
        /// a denial.
        /// </summary>
        private void CheckReportAuth(int view_id, AccessType accessCutoff = AccessType.View)
        {
            var li = (ObnevioIdentity)HttpContext.Current.User.Identity;
            var authServices = new AuthorizationServices(_WebApiContext.AppContext, li);
            var auth = authServices.GetReportAuthorization(view_id);
            authServices.CheckAuthorization(auth, accessCutoff);
        }
        /// <summary>
        /// Authorizes against a particular schedule within its view, defaulting to Edit access.
        /// </summary>
        private void CheckScheduleAuth(int schedulingId, cf_view_profile_by_bp view, AccessType accessType = AccessType.Edit)
        {
            var li = (ObnevioIdentity)HttpContext.Current.User.Identity;
            var authServices = new AuthorizationServices(_WebApiContext.AppContext, li);
            var auth = authServices.GetScheduleAuthorization(schedulingId, view);
            authServices.CheckAuthorization(auth, accessType);
        }

        private void AuditReportScheduleCreateOrChange(ReportEmailSchedulingConfig schedulingConfig, 
            bool isEdit, 
            int viewId, 
            List<AuthorizedViewer> oldAccounts,
            FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;

            // The incoming JSON is parsed even on the failure path; for a failed create its name
            // is then dropped.
            var scheduleDefination = JsonConvert.DeserializeObject<ReportSchedulingParameters>(schedulingConfig.SchedulingDefinitionJson);
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            // The IDs and names of the view's business processes are built as two lists taken in
            // the same order, so that entries at the same index belong together.
            var processIds = view.cf_business_processes.Select(bp => bp.bp_id).ToList();
            var processNames = view.cf_business_processes.Select(bp => bp.name).ToList();
            var actionId = Guid.NewGuid();

            if (!isEdit)
            {
                // A failed create records no schedule name. For example, errorCode = ERR_AUTH
                // gives scheduleName = null, while errorCode = null takes SchedulingName from the
                // request.
                var scheduleName = errorCode == null ? scheduleDefination.SchedulingName : null;
                FormsAuditEventFactory
                    .ReportScheduleCreate(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingConfig.SchedulingId, scheduleName, view.view_id, view.view_name, processIds, processNames, actionId)
                    .RecordSuccessOrFailure(errorCode);
            }
            else
            {
                // For a failed edit, the stored schedule is reloaded so the event names the saved
                // schedule rather than the requested change. Its action id is null, so it is not
                // linked to any access-right events.
                if (errorCode != null)
                {
                    var isService = new ScheduledReportServices();
                    // Reassigning the parameter replaces only this method's local reference; the
                    // caller's object is left unchanged.
                    schedulingConfig = isService.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedulingConfig.SchedulingId);
                    scheduleDefination = JsonConvert.DeserializeObject<ReportSchedulingParameters>(schedulingConfig.SchedulingDefinitionJson);
                    FormsAuditEventFactory
                    .ReportScheduleChange(HttpContext.Current.Request.UserAgent,
                       HttpContext.Current.User.Identity, schedulingConfig.SchedulingId, scheduleDefination.SchedulingName, processIds, processNames, null)
                    .RecordFailure((FormsErrorCode)errorCode);
                }
                else
                {
                    FormsAuditEventFactory
                    .ReportScheduleChange(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingConfig.SchedulingId, scheduleDefination.SchedulingName, processIds, processNames, actionId)
                    .Record();
                }  
            }

            // Access-right diffs are written only after a successful save and share that save
            // event's actionId. For a create, the old list is empty.
            if (errorCode == null)
                AuditAfterSaveSchedulingReportDefinition(oldAccounts, schedulingConfig.SchedulingId, processIds, processNames, actionId);
        }

        private List<Forms.Auditing.Model.AuditScheduleModel> AuditBeforeReportScheduleDelete(List<int> schedulingIds)
        {
            // Returns an empty list, not null, when auditing is off, so the later bulk delete
            // audit can still take it.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return new List<Forms.Auditing.Model.AuditScheduleModel>();

            var results = new List<Forms.Auditing.Model.AuditScheduleModel>();
            var ischeduledReportServices = new ScheduledReportServices();
            foreach (var id in _WebApiContext.ReportSchedulingRepository.FilterExistingSchedules(schedulingIds))
            {
                var schedule = ischeduledReportServices.GetReportEmailSchedulingById(_WebApiContext.AppContext, id);
                var subViewId = schedule.SubViewId;
                // A schedule links to a subview, and the view is found through that subview; the
                // same lookup chain appears in the delete action and in IsPermissionError.
                var viewId = report_subview.GetReportSubView(_WebApiContext.AppContext, subViewId).view_id;
                var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
                var processIds = view.cf_business_processes.Select(bp => bp.bp_id).ToList();
                var processNames = view.cf_business_processes.Select(bp => bp.name).ToList();
                
                var scheduleDefination = JsonConvert.DeserializeObject<ReportSchedulingParameters>(schedule.SchedulingDefinitionJson);
                results.Add(new Forms.Auditing.Model.AuditScheduleModel(id, scheduleDefination.SchedulingName, processIds, processNames));
            }

            return results;
        }

        private void AuditAfterReportScheduleDelete(List<Forms.Auditing.Model.AuditScheduleModel> schedulingInfos, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;

            var actionId = Guid.NewGuid();
            if (errorCode != null)
            {
                // On failure, authorization is checked again for each collected schedule, and only
                // the denied ones are listed. With ids 1, 2 and 3 where only 2 is denied, the
                // failure event names schedule 2 alone.
                FormsAuditEventFactory.ReportScheduleDeleteBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, schedulingInfos.Where(IsPermissionError).ToList(), actionId)
                    .RecordFailure((FormsErrorCode)errorCode);
            }
            else
            {
                FormsAuditEventFactory.ReportScheduleDeleteBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, schedulingInfos, actionId)
                    .Record();
            }
        }


        /// <summary>
        /// Returns true only for ERR_AUTH. Any other LFFormsException code is caught and gives
        /// false, while exceptions of other types propagate to the caller.
        /// </summary>
        private bool IsPermissionError(Forms.Auditing.Model.AuditScheduleModel schedule)
        {
            var ischeduledReportServices = new ScheduledReportServices();
            var subViewId = ischeduledReportServices.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedule.ScheduleId).SubViewId;
            var viewId = report_subview.GetReportSubView(_WebApiContext.AppContext, subViewId).view_id;
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            try
            {
                CheckScheduleAuth(schedule.ScheduleId, view);
            }
            catch (LFFormsException lffex)
            {
                if (lffex.GetErrorCode() == FormsErrorCode.ERR_AUTH)
                {
                    return true;
                }
            }

            return false;
        }

        private void AuditAfterSaveSchedulingReportDefinition(List<AuthorizedViewer> oldAccount, int schedulingId, List<int> processIds, List<string> processNames, Guid actionId)
        {
            // A null old list means auditing was off when the pre-save snapshot was taken, so
            // there is nothing to diff.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || oldAccount == null)
                return;
            AuditSaveSnapshotAccessRightInternal(oldAccount, schedulingId, actionId, processIds, processNames);
        }

        private List<AuthorizedViewer> AuditBeforeReportScheduleAccessRight(int schedulingId)
        {
            // Returning null instead of an empty list lets later code tell "auditing off" apart
            // from "no viewers".
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return null;

            var ischeduledreportservices = new ScheduledReportServices();
            return ischeduledreportservices.GetSnapshotVisibleTo(_WebApiContext.AppContext, schedulingId);
        }

        private void AuditFaliureSetSnapshotVisibleTo(int viewId, int schedulingId, List<AuthorizedViewer> viewers, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;

            var ischeduledreportservices = new ScheduledReportServices();
            // The schedule name comes from the stored definition, because nothing in this request
            // was saved.
            var savedefinition = JsonConvert.DeserializeObject<ReportSchedulingParameters>(ischeduledreportservices.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedulingId).SchedulingDefinitionJson);
            var oldAccounts = AuditBeforeReportScheduleAccessRight(schedulingId);
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            var processIds = view.cf_business_processes.Select(bp => bp.bp_id).ToList();
            var processNames = view.cf_business_processes.Select(bp => bp.name).ToList();
            var actionId = Guid.NewGuid();
            // The diff compares SIDs only. With stored {A, B} and requested {B, C}, C is reported
            // as added and A as removed; B does not appear in either list.
            var addAccounts = viewers.Where(v => oldAccounts.All(x => x.SID != v.SID))
                .Select(v =>
                {
                    var auditAccount = new Forms.Auditing.Model.AuditAccessRightModel()
                    {
                        SID = v.SID,
                        AccountType = v.Type == "u" ?
                            Forms.Auditing.Model.AuditAccountType.User : Forms.Auditing.Model.AuditAccountType.Group,
                        ProcessIDs = processIds,
                        ProcessNames = processNames
                    };
                    if (v.Type == "u")
                    {
                        // Users are named by username and groups by full group name, each looked
                        // up through its SID.
                        var user = cf_users.GetUserBySID(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = user.username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = group.full_group_name;
                    }
                    return auditAccount;
                }).ToList();
            // These are the accounts that the rejected request would have removed.
            var deleteAccounts = oldAccounts.Where(v => viewers.All(x => x.SID != v.SID))
                .Select(v =>
                {
                    var auditAccount = new Forms.Auditing.Model.AuditAccessRightModel()
                    {
                        SID = v.SID,
                        AccountType = v.Type == "u" ?
                            Forms.Auditing.Model.AuditAccountType.User : Forms.Auditing.Model.AuditAccountType.Group,
                        ProcessIDs = processIds,
                        ProcessNames = processNames
                    };
                    if (v.Type == "u")
                    {
                        var user = cf_users.GetUserBySID(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = user.username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = group.full_group_name;
                    }
                    return auditAccount;
                }).ToList();
            // Each event is written only when its list is non-empty, and both events use the same
            // failure code and actionId.
            if (addAccounts.Any())
            {
                FormsAuditEventFactory.ReportScheduleSnapshotsAccessRightsAddBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingId, savedefinition.SchedulingName, addAccounts, actionId)
                        .RecordFailure(errorCode);
            }
            if (deleteAccounts.Any())
            {
                FormsAuditEventFactory.ReportScheduleSnapshotsAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingId, savedefinition.SchedulingName, deleteAccounts, actionId)
                        .RecordFailure(errorCode);
            }

        }

        private void AuditAfterSetSnapshotVisibleTo(List<AuthorizedViewer> oldAccount, int schedulingId, int viewId, Guid actionId)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;

            // Process data is loaded from the view given in the request, then the shared diff
            // routine writes the events.
            var view = cf_view_profile_by_bp.GetViewProfile(_WebApiContext.AppContext, viewId);
            var processIds = view.cf_business_processes.Select(bp => bp.bp_id).ToList();
            var processNames = view.cf_business_processes.Select(bp => bp.name).ToList();
            AuditSaveSnapshotAccessRightInternal(oldAccount, schedulingId, actionId, processIds, processNames);
        }

        private void AuditSaveSnapshotAccessRightInternal(List<AuthorizedViewer> oldAccount, int schedulingId, Guid actionId, List<int> processIds, List<string> processNames)
        {
            var ischeduledreportservices = new ScheduledReportServices();
            // The viewer list is read back from storage after the write and compared with the list
            // captured before it.
            var newAccount = ischeduledreportservices.GetSnapshotVisibleTo(_WebApiContext.AppContext, schedulingId);
            // Matching uses the SID alone, so an account whose SID is unchanged is never reported,
            // even if its Type changed.
            var addAccounts = newAccount.Where(v => oldAccount.All(x => x.SID != v.SID))
                .Select(v =>
                {
                    var auditAccount = new Forms.Auditing.Model.AuditAccessRightModel()
                    {
                        SID = v.SID,
                        AccountType = v.Type == "u" ?
                            Forms.Auditing.Model.AuditAccountType.User : Forms.Auditing.Model.AuditAccountType.Group,
                        ProcessIDs = processIds,
                        ProcessNames = processNames
                    };
                    if (v.Type == "u")
                    {
                        auditAccount.Name = cf_users.GetUserBySID(_WebApiContext.AppContext, v.SID).username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = group.full_group_name;
                    }
                    return auditAccount;
                }).ToList();
            var deleteAccounts = oldAccount.Where(v => newAccount.All(x => x.SID != v.SID))
                .Select(v =>
                {
                    var auditAccount = new Forms.Auditing.Model.AuditAccessRightModel()
                    {
                        SID = v.SID,
                        AccountType = v.Type == "u" ?
                            Forms.Auditing.Model.AuditAccountType.User : Forms.Auditing.Model.AuditAccountType.Group,
                        ProcessIDs = processIds,
                        ProcessNames = processNames
                    };
                    if (v.Type == "u")
                    {
                        auditAccount.Name = cf_users.GetUserBySID(_WebApiContext.AppContext, v.SID).username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(_WebApiContext.AppContext, v.SID);
                        auditAccount.Name = group.full_group_name;
                    }
                    return auditAccount;
                }).ToList();
            // The name is read from the stored definition after the save, so an edit that also
            // renames the schedule is logged under its new name.
            var scheduleName = JsonConvert.DeserializeObject<ReportSchedulingParameters>(ischeduledreportservices.GetReportEmailSchedulingById(_WebApiContext.AppContext, schedulingId).SchedulingDefinitionJson).SchedulingName;
            
            // No event is written for an empty diff, and the add and remove events share the
            // actionId passed in by the caller.
            if (addAccounts.Any())
            {
                FormsAuditEventFactory.ReportScheduleSnapshotsAccessRightsAddBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingId, 
                        scheduleName,
                        addAccounts, actionId)
                        .Record();
            }
            if (deleteAccounts.Any())
            {
                FormsAuditEventFactory.ReportScheduleSnapshotsAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, schedulingId,
                        scheduleName, 
                        deleteAccounts, actionId)
                        .Record();
            }
        }
    }
}
