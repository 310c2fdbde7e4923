/*
 * Serves static report (snapshot) operations over Web API: listing by process, reading one,
 * creating one from a view, renaming, marking a favorite, reading and replacing access rights, and
 * deleting. Each action that touches a single report or a set of reports first runs CheckSrAuth or
 * CheckReportAuth. When that check throws a FORBIDDEN_ACTION error, the action records a failure
 * audit event and rethrows. Otherwise it delegates to a StaticReportServices built over the shared
 * _WebApiContext, commits where it changes stored state, and then records a success audit event.
 * The access-rights and delete actions capture a before-picture ahead of the change so the audit
 * can list exactly what differs.
 */
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using E_Forms.Infrastructure;
using Newtonsoft.Json;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using Forms.Auditing.Event;
using Obnevio.AuditTrail.Models.V1.Forms;
using QuaraZo.Api.DataContract;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class StaticReportController : MainController
    {
        /// <summary>
        /// Passes every argument straight to the service and does no authorization check in this
        /// action. When omitted, bp_id is 0 and the page is the first 20 rows, ordered by favorite
        /// descending and then by name ascending.
        /// </summary>
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public SharedServices.DataContracts.StaticReportInstanceDCListResponse GetByBpId(int bp_id = 0, string filter = "", int limit = 20, int offset = 0, string sort = "isFavorite_des", string thenSortBy = "name_asc")
        {

            StaticReportServices srSvc = new StaticReportServices(_WebApiContext);

            return srSvc.GetByBpId(bp_id, filter, limit, offset, sort, thenSortBy);
        }

        /// <summary>
        /// Only a call with sr_view true counts as a viewing, and only such calls produce audit
        /// events, both on refusal and on success. Other error codes, such as
        /// VIEW_INSTANCE_NOT_FOUND, are rethrown with no audit.
        /// </summary>
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public SharedServices.DataContracts.StaticReportInstanceDC Get(int sr_id, string filter = "", int limit = 20, int offset = 0, string sort = "id_asc", string type = "Int32", bool sr_view = false)
        {
            try
            {
                // READ is enough here; compare UpdateName and the rights and delete actions, which
                // require WRITE.
                CheckSrAuth(sr_id, AccessType.READ);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION && sr_view)
                {
                    AuditSnapshotView(sr_id, FormsErrorCode.FORBIDDEN_ACTION);
                }
                // A bare throw keeps the original stack trace, so the caller sees the error raised
                // by the check itself.
                throw;
            }
            StaticReportServices srSvc = new StaticReportServices(_WebApiContext);

            var response = srSvc.Get(sr_id, filter, limit, offset, sort, type);
            if (sr_view)
            {
                // The success audit comes after the fetch, so an exception from srSvc.Get leaves
                // no successful-view record.
                AuditSnapshotView(sr_id);
            }
            return response;
        }

        /// <summary>
        /// No report exists yet, so authorization is READ on the source view named by view_id
        /// rather than a check on a static report.
        /// </summary>
        [HttpPost]
        [ActionName("DefaultWebApiAction")]
        public object Post(SharedServices.DataContracts.StaticReportInstanceDC newStaticReport)
        {
            try
            {
                CheckReportAuth(newStaticReport.view_id);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION)
                {
                    // The id passed is 0 because no report was created; AuditSnapshotCreate takes
                    // its process list from the view profile in this case.
                    AuditSnapshotCreate(newStaticReport, 0, FormsErrorCode.FORBIDDEN_ACTION);
                }
                throw;
            }
            var staticReportService = new StaticReportServices(_WebApiContext);
            // The success audit needs the new id to reload the stored snapshot and the access
            // rights it was created with, so it runs only after creation.
            int srId = staticReportService.CreateStaticReport(newStaticReport);
            AuditSnapshotCreate(newStaticReport, srId);
            // Serialized as an object holding the single property sr_id, for example {"sr_id":
            // 42}.
            return new { sr_id = srId };
        }

        [HttpPost]
        [ActionName("UpdateName")]
        public void UpdateName(int sr_id, string newName)
        {
            try
            {
                CheckSrAuth(sr_id, AccessType.WRITE);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION)
                {
                    AuditSnapshotRename(sr_id, newName, FormsErrorCode.FORBIDDEN_ACTION);
                }
                throw;
            }
            StaticReportServices srSvc = new StaticReportServices(_WebApiContext);
            // The old name must be read before UpdateName runs, because the audit at the end
            // reloads the entity after commit and would otherwise see only the new name.
            string oldName = _WebApiContext.StaticReportRepository.GetStaticReportInstance(sr_id).name;
            // The stored name is trimmed, while the audit receives newName as it was sent.
            srSvc.UpdateName(sr_id, newName.Trim());
            // The commit comes before the audit, so a rename is recorded as successful only once
            // it has been persisted.
            _WebApiContext.AppContext.Commit();
            AuditSnapshotRename(sr_id, newName, oldName: oldName);
        }

        [HttpPost]
        [ActionName("SetFavorite")]
        public void SetFavorite(int sr_id, bool isFav)
        {
            CheckSrAuth(sr_id, AccessType.READ); // favorite is for the logged on user, so READ perm. should be sufficient
            StaticReportServices srSvc = new StaticReportServices(_WebApiContext);
            // The favorite is stored against the current logon user's id, so it changes that
            // user's view of the report and no one else's.
            srSvc.SetFavorite(_WebApiContext.CurrentLogonUserStub.UserId, sr_id, isFav);
            _WebApiContext.AppContext.Commit();
        }

        [HttpGet]
        [ActionName("GetAccessRights")]
        public SecurityDCListResponse GetAccessRights(string srIds)
        {
            // srIds is a JSON array of ints, for example "[3,7]", which gives {3, 7}. Malformed
            // JSON throws before any check runs.
            int[] srList = JsonConvert.DeserializeObject<int[]>(srIds);
            // Reading rights requires WRITE on every id. The first refusal or missing id throws
            // and aborts the whole request, with no audit.
            foreach (int srId in srList)
            {
                CheckSrAuth(srId, AccessType.WRITE);
            }

            StaticReportServices svc = new StaticReportServices(_WebApiContext);

            return ConvertToSecDCListResponse(svc.GetAccessRights(srList));

        }

        /// <summary>
        /// Each SID is resolved first as a user and then as a group. A SID matching neither adds no
        /// entry, so the list can be shorter than sids.
        /// </summary>
        private SecurityDCListResponse ConvertToSecDCListResponse(List<string> sids)
        {
            SecurityDCList secDCList = new SecurityDCList();
            foreach (String sid in sids)
            {
                var user = cf_users.GetSingleUserBySid(FormsAppContext.Current, sid);
                if (user != null)
                {
                    // Users are type "u", and a null display name becomes an empty string.
                    secDCList.Add(new SecurityDC()
                    {
                        DisplayName = user.displayname == null ? "" : user.displayname,
                        Type = "u",
                        Sid = user.sid
                    });
                    // Skips the group lookup once the SID has matched a user, so one SID never
                    // yields both a user and a group entry.
                    continue;
                }

                var userGroup = cf_usergroups.GetGroupBySid(FormsAppContext.Current, sid);
                if (userGroup != null)
                {
                    // Groups are type "g" and show their friendly name, falling back to the full
                    // group name when it is null.
                    secDCList.Add(new SecurityDC()
                    {
                        DisplayName = userGroup.friendly_name == null ? userGroup.full_group_name : userGroup.friendly_name,
                        Type = "g",
                        Sid = userGroup.sid
                    });
                    continue;
                }
            }

            return new SecurityDCListResponse()
            {
                ViewerList = secDCList
            };
        }

        /// <summary>
        /// srIds is a JSON int array and userGroupSids is a JSON string array. The rights given
        /// replace those held by every listed report, and the audit afterwards reports the
        /// difference per report.
        /// </summary>
        [HttpPost]
        [ActionName("SetAccessRights")]
        public void SetAccessRights(string srIds, string userGroupSids)
        {
            int[] srList = JsonConvert.DeserializeObject<int[]>(srIds);
            // Checks run over this filtered list rather than srList, because CheckSrAuth throws
            // VIEW_INSTANCE_NOT_FOUND for any id that has no stored instance.
            List<int> filterSrList = FormsAppContext.Current.StaticReportRepository.FilterExistingSnapshots(srList);
            try
            {
                foreach (int srId in filterSrList)
                {
                    CheckSrAuth(srId, AccessType.WRITE);
                }
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION)
                {
                    // Records the adds and removes the refused request would have made, as
                    // failures.
                    AuditFailureSetAccessRights(filterSrList, userGroupSids, FormsErrorCode.FORBIDDEN_ACTION);
                }
                throw e;
            }

            // Captured before the service call so AuditAfterSetAccessRights can diff it against
            // the committed result. It is null when auditing is disabled, and the after-audit
            // returns before reading it in that case.
            Dictionary<int, List<static_report_security>> oldRights = AuditBeforeSetAccessRights(srList);
            StaticReportServices srSvc = new StaticReportServices(_WebApiContext);
            // userGroupSids is deserialized only here, after authorization has passed.
            srSvc.SetAccessRights(srList, JsonConvert.DeserializeObject<string[]>(userGroupSids));
            _WebApiContext.AppContext.Commit();
            // Runs after Commit so the rights it reads back are the persisted ones.
            AuditAfterSetAccessRights(oldRights);
        }

        [HttpPost]
        [ActionName("DeleteStaticReports")]
        public void DeleteStaticReports(string srIds)
        {
            int[] srList = JsonConvert.DeserializeObject<int[]>(srIds);
            // Names and process mappings are captured before the authorization check and before
            // the delete, because they cannot be read once the reports are gone. This also lets a
            // refused attempt be audited with names.
            List<AuditReportModel> reports = AuditBeforeSnapshotDelete(srList);
            try
            {
                List<int> filterSrList = FormsAppContext.Current.StaticReportRepository.FilterExistingSnapshots(srList);
                foreach (int srId in filterSrList)
                {
                    CheckSrAuth(srId, AccessType.WRITE);
                }
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION)
                {
                    // AuditAfterSnapshotDelete checks permission again per report and records
                    // failures only for the reports this user may not write.
                    AuditAfterSnapshotDelete(reports, FormsErrorCode.FORBIDDEN_ACTION);
                }
                throw;
            }
            var staticReportService = new StaticReportServices(_WebApiContext);
            // The service receives the full srList, not only the ids that existed at check time.
            staticReportService.DeleteStaticReports(srList);
            _WebApiContext.AppContext.Commit();
            AuditAfterSnapshotDelete(reports);
        }

        private void CheckReportAuth(int view_id)
        {
            AuthorizationServices svc = new AuthorizationServices(_WebApiContext);
            var authDC = svc.GetReportAuthorization(view_id);
            // A refusal surfaces as an exception, which callers match on FORBIDDEN_ACTION.
            svc.CheckAuthorization(authDC, AccessType.READ);
        }

        /// <summary>
        /// Defaults to WRITE. Callers treat an LFFormsException carrying FORBIDDEN_ACTION from here
        /// as a denial, and any other code as a plain error.
        /// </summary>
        private void CheckSrAuth(int sr_id, AccessType accessType = AccessType.WRITE)
        {
            // The existence check runs whether or not an Authkey is present, so a missing id
            // always fails with VIEW_INSTANCE_NOT_FOUND rather than a forbidden error.
            if (FormsAppContext.Current.StaticReportRepository.GetStaticReportInstance(sr_id) == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.VIEW_INSTANCE_NOT_FOUND);
            }
            if (_WebApiContext.Authkey == null)
            {  // do not need to check auth if authkey is present
                AuthorizationServices svc = new AuthorizationServices(_WebApiContext);
                var authDC = svc.GetStaticReportAuthorization(sr_id);
                svc.CheckAuthorization(authDC, accessType);
            }

        }

        /// <summary>
        /// A null errorCode means success, and RecordSuccessOrFailure picks the outcome from it.
        /// Process ids and names come from the same mapping rows, so the two lists line up index by
        /// index.
        /// </summary>
        private void AuditSnapshotView(int sr_id, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            cf_bp_static_reports staticReport = _WebApiContext.StaticReportRepository.GetStaticReportInstance(sr_id);
            List<int> processIds = staticReport.static_report_process_mapping.Select(bp => bp.bp_id).ToList();
            List<string> processNames = staticReport.static_report_process_mapping.Select(bp => bp.bp_name).ToList();
            FormsAuditEventFactory.SnapshotView(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, staticReport.sr_id,
                staticReport.name, processIds, processNames).RecordSuccessOrFailure(errorCode);
        }

        /// <summary>
        /// The process list comes from the view profile loaded by view_id, which exists even when
        /// creation was refused. A refusal is recorded with the given id and a null name. On
        /// success the stored snapshot is reloaded for its name, and its initial access rights are
        /// recorded as a separate bulk event.
        /// </summary>
        private void AuditSnapshotCreate(SharedServices.DataContracts.StaticReportInstanceDC failToCreate, int srId, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            ViewProfile viewProfile = new ViewProfile();
            viewProfile.GetDataFromDb(failToCreate.view_id);
            List<int> processIds = viewProfile.BpList.Select(bp => bp.Id).ToList();
            List<string> processNames = viewProfile.BpList.Select(bp => bp.Name).ToList();
            if (errorCode.HasValue)
            {
                FormsAuditEventFactory.SnapshotCreate(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, srId, null, viewProfile.ViewId, viewProfile.Name, processIds, processNames).RecordFailure(errorCode.Value);
            }
            else
            {
                // The id groups the bulk access-right events recorded for the new report.
                var actionId = Guid.NewGuid();
                cf_bp_static_reports snapshot = _WebApiContext.StaticReportRepository.GetStaticReportInstance(srId);
                FormsAuditEventFactory.SnapshotCreate(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, snapshot.sr_id, snapshot.name, viewProfile.ViewId, viewProfile.Name, processIds, processNames).Record();
                AuditSuccessSnapshotAccessRight(srId, processIds, processNames, actionId, snapshot);
            }
        }
        /// <summary>
        /// Builds the add and remove events a refused rights change would have produced and records
        /// them all as failures under one shared id. Requested SIDs resolve first as users and then
        /// as groups, and unresolvable ones are dropped.
        /// </summary>
        private void AuditFailureSetAccessRights(List<int> filterSrList, string userGroupSids, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            string[] userGroupSidsList;
            try
            {
                userGroupSidsList = JsonConvert.DeserializeObject<string[]>(userGroupSids);
            }
            catch (Exception)
            {
                return; // can't audit validation error, since user group sid not exists
            }

            // accessRights is a deferred query. It is re-run inside each All and Where below, so
            // the lookups repeat and fresh model objects are created on every enumeration.
            var accessRights = userGroupSidsList.Select(v =>
            {
                var user = cf_users.GetSingleUserBySid(FormsAppContext.Current, v);
                if (user != null)
                {
                    return new AuditAccessRightModel
                    {
                        Name = user.username,
                        SID = v,
                        AccountType = AuditAccountType.USER
                    };
                }
                var userGroup = cf_usergroups.GetGroupBySid(FormsAppContext.Current, v);
                if (userGroup != null)
                {
                    return new AuditAccessRightModel
                    {
                        Name = userGroup.full_group_name,
                        SID = v,
                        AccountType = AuditAccountType.GROUP
                    };
                }
                return null;
            }).Where(v => v != null);
            // Current rights are read only for existing ids that passed into the failed check.
            var oldRights = AuditBeforeSetAccessRights(filterSrList.ToArray());
            var failureId = Guid.NewGuid();
            List<SnapshotAccessRightsAdd> failureAddList = new List<SnapshotAccessRightsAdd>();
            List<SnapshotAccessRightsRemove> failureRemoveList = new List<SnapshotAccessRightsRemove>();
            foreach (var entry in oldRights)
            {
                // Reports that no longer exist produce no events.
                if (_WebApiContext.StaticReportRepository.StaticReportExists(entry.Key))
                {
                    var staticReport = _WebApiContext.StaticReportRepository.GetStaticReportInstance(entry.Key);
                    var snapshotName = staticReport.name;
                    var processIds = staticReport.static_report_process_mapping.Select(x => x.bp_id).ToList();
                    var processNames = staticReport.static_report_process_mapping.Select(x => x.bp_name).ToList();
                    _WebApiContext.StaticReportRepository.GetAccessRights(new int[] { entry.Key });
                    // Adds are the requested SIDs the report does not already hold. Example: old
                    // {A, B} and requested {B, C} give add {C} and remove {A}.
                    var accessRightsToAdd = accessRights
                        .Where(x => entry.Value.All(v => (v.user_group_sid != x.SID)))
                        .Select(x =>
                        {
                            // These models are new instances from the deferred query, so setting
                            // the process lists here affects only this materialized list.
                            x.ProcessIDs = processIds;
                            x.ProcessNames = processNames;
                            return x;
                        })
                        .ToList();
                    // Removes are the held SIDs absent from the request. A type of 0 marks a user,
                    // and any other value marks a group.
                    var accessRightsToRemove = oldRights[entry.Key]
                        .Where(x => accessRights.All(v => (v.SID != x.user_group_sid)))
                        .Select(x =>
                        {
                            var result = new AuditAccessRightModel
                            {
                                SID = x.user_group_sid,
                                AccountType = x.type == 0 ? AuditAccountType.USER : AuditAccountType.GROUP,
                                ProcessIDs = processIds,
                                ProcessNames = processNames
                            };
                            if (x.type == 0)
                            {
                                var user = cf_users.GetUserBySID(FormsAppContext.Current, x.user_group_sid);
                                result.Name = user.username;
                            }
                            else
                            {
                                var group = cf_usergroups.GetGroupBySid(FormsAppContext.Current, x.user_group_sid);
                                result.Name = group.full_group_name;
                            }
                            return result;
                        })
                        .ToList();
                    // Events for all reports are gathered so each list can be recorded in one call
                    // with the shared failureId.
                    failureAddList.AddRange(FormsAuditEventFactory.SnapshotAccessRightsAddBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, entry.Key, snapshotName, accessRightsToAdd, failureId));
                    failureRemoveList.AddRange(FormsAuditEventFactory.SnapshotAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, entry.Key, snapshotName, accessRightsToRemove, failureId));
                }
            }
            // Each list is recorded only when it is non-empty, so a request with no effective
            // change records nothing.
            if (failureAddList.Count > 0)
            {
                failureAddList.ToArray().RecordFailure(errorCode);
            }
            if (failureRemoveList.Count > 0)
            {
                failureRemoveList.ToArray().RecordFailure(errorCode);
            }
        }

        /// <summary>
        /// Returns null when auditing is disabled. Otherwise it maps each id to its current rights,
        /// keeping only entries whose SID still resolves to a user or a group. A duplicate id in
        /// srList makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<int, List<static_report_security>> AuditBeforeSetAccessRights(int[] srList)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return null;
            }
            var oldRights = new Dictionary<int, List<static_report_security>>();
            foreach (int srId in srList)
            {
                // One repository query per id, so each report's rights are kept under its own key.
                var accessRights = _WebApiContext.StaticReportRepository.GetAccessRights(new int[] { srId })
                    .Where(v =>
                    {
                        var sid = v.user_group_sid;
                        if (cf_users.GetUserBySID(FormsAppContext.Current, sid) != null)
                        {
                            return true;
                        }
                        if (cf_usergroups.GetGroupBySid(FormsAppContext.Current, sid) != null)
                        {
                            return true;
                        }
                        return false;
                    });
                // ToList forces the deferred Where to run now, before the rights are changed. A
                // lazy query would read the new rights instead.
                oldRights.Add(srId, accessRights.ToList());
            }
            return oldRights;
        }

        /// <summary>
        /// Records every right the newly created report holds as an add, under the actionId passed
        /// in, with the report's process lists attached to each entry.
        /// </summary>
        private void AuditSuccessSnapshotAccessRight(int srId, List<int> bpIdList, List<string> bpNameList, Guid actionId, cf_bp_static_reports sr)
        {
            var accessRights = _WebApiContext.StaticReportRepository.GetAccessRights(new int[] { srId })
                .Select(x =>
                {
                    var result = new AuditAccessRightModel
                    {
                        SID = x.user_group_sid,
                        AccountType = x.type == 0 ? AuditAccountType.USER : AuditAccountType.GROUP,
                        ProcessIDs = bpIdList,
                        ProcessNames = bpNameList
                    };
                    if (x.type == 0)
                    {
                        // A type of 0 is looked up as a user and any other value as a group,
                        // matching how AccountType is set above.
                        var user = cf_users.GetUserBySID(FormsAppContext.Current, x.user_group_sid);
                        result.Name = user.username;
                    }
                    else
                    {
                        var group = cf_usergroups.GetGroupBySid(FormsAppContext.Current, x.user_group_sid);
                        result.Name = group.full_group_name;
                    }
                    return result;
                }).ToList();
            var auditEvent = FormsAuditEventFactory.SnapshotAccessRightsAddBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity,
                srId, sr.name, accessRights, actionId);
            auditEvent.Record();
        }

        private void AuditSnapshotRename(int sr_id, string newName, FormsErrorCode? errorCode = null, string oldName = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            // On success this runs after commit, so staticReport.name already holds the new name.
            // That is why UpdateName passes oldName in explicitly.
            cf_bp_static_reports staticReport = _WebApiContext.StaticReportRepository.GetStaticReportInstance(sr_id);
            List<int> processIds = staticReport.static_report_process_mapping.Select(bp => bp.bp_id).ToList();
            List<string> processNames = staticReport.static_report_process_mapping.Select(bp => bp.bp_name).ToList();
            oldName = oldName ?? staticReport.name; // a refused rename: the name is unchanged
            // errorCode.HasValue is passed as a flag, true only for a refused rename.
            FormsAuditEventFactory.SnapshotRename(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, sr_id, newName, oldName,
                processIds, processNames, errorCode.HasValue).RecordSuccessOrFailure(errorCode);
        }

        /// <summary>
        /// Returns an empty list rather than null when auditing is disabled, so the delete action
        /// can iterate it either way. It reads through its own FormsAppContext, disposed at the end
        /// of the using block, and covers only ids that exist.
        /// </summary>
        private List<AuditReportModel> AuditBeforeSnapshotDelete(int[] srList)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return new List<AuditReportModel>();
            }
            List<AuditReportModel> result = new List<AuditReportModel>();
            using (var _context = new FormsAppContext())
            {
                foreach (var srId in _context.StaticReportRepository.FilterExistingSnapshots(srList))
                {
                    cf_bp_static_reports sr = _context.StaticReportRepository.GetStaticReportInstance(srId);
                    List<int> bpIdList = sr.static_report_process_mapping.Select(bp => bp.bp_id).ToList();
                    List<string> bpNameList = sr.static_report_process_mapping.Select(bp => bp.bp_name).ToList();
                    result.Add(new AuditReportModel(sr.sr_id, sr.name, bpIdList, bpNameList));
                }
                return result;
            }
        }

        /// <summary>
        /// On success every captured report is recorded. On failure only the reports the user lacks
        /// WRITE on are recorded, so reports they could have deleted are not logged as failed. All
        /// events share one actionId.
        /// </summary>
        private void AuditAfterSnapshotDelete(List<AuditReportModel> models, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var actionId = Guid.NewGuid();
            foreach (var model in models)
            {
                // A null ReportId becomes 0 for the permission check.
                if (!errorCode.HasValue || !IsPermissionAllowed(model.ReportId.GetValueOrDefault()))
                {
                    FormsAuditEventFactory.SnapshotDelete(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, model.ReportId, model.ReportName, model.ProcessIdList, model.ProcessNameList, actionId).RecordSuccessOrFailure(errorCode);
                }
            }

        }

        /// <summary>
        /// Returns false only for FORBIDDEN_ACTION. Any other LFFormsException, such as
        /// VIEW_INSTANCE_NOT_FOUND, yields true, and other exception types propagate.
        /// </summary>
        private bool IsPermissionAllowed(int srId)
        {
            try
            {
                CheckSrAuth(srId, AccessType.WRITE);
            }
            catch (LFFormsException e)
            {
                if (e.GetErrorCode() == FormsErrorCode.FORBIDDEN_ACTION)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Diffs the committed rights of each report against the before-picture and records adds
        /// and removes, with every event sharing one id. Reports deleted in the meantime are
        /// skipped.
        /// </summary>
        private void AuditAfterSetAccessRights(Dictionary<int, List<static_report_security>> oldRights)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var failureId = Guid.NewGuid(); //no success id
            List<SnapshotAccessRightsAdd> failureAddList = new List<SnapshotAccessRightsAdd>();
            List<SnapshotAccessRightsRemove> failureRemoveList = new List<SnapshotAccessRightsRemove>();
            foreach (var pair in oldRights)
            {
                if (_WebApiContext.StaticReportRepository.StaticReportExists(pair.Key))
                {
                    var sr = _WebApiContext.StaticReportRepository.GetStaticReportInstance(pair.Key);
                    var snapshotName = sr.name;
                    var processIds = sr.static_report_process_mapping.Select(x => x.bp_id).ToList();
                    var processNames = sr.static_report_process_mapping.Select(x => x.bp_name).ToList();
                    // Read after Commit, so this is the persisted state to compare against
                    // pair.Value.
                    var staticReportSecuritys = _WebApiContext.StaticReportRepository.GetAccessRights(new int[] { pair.Key });
                    // Adds are SIDs held now but not before. Example: before {A, B} and now {B, C}
                    // give add {C}.
                    var accessRightsToAdd = staticReportSecuritys
                        .Where(x => pair.Value.All(v => (v.user_group_sid != x.user_group_sid)))
                        .Select(x =>
                        {

                            var result = new AuditAccessRightModel
                            {
                                SID = x.user_group_sid,
                                AccountType = x.type == 0 ? AuditAccountType.USER : AuditAccountType.GROUP,
                                ProcessIDs = processIds,
                                ProcessNames = processNames
                            };
                            if (x.type == 0)
                            {
                                var user = cf_users.GetUserBySID(FormsAppContext.Current, x.user_group_sid);
                                result.Name = user.username;
                            }
                            else
                            {
                                var group = cf_usergroups.GetGroupBySid(FormsAppContext.Current, x.user_group_sid);
                                result.Name = group.full_group_name;
                            }
                            return result;
                        })
                        .ToList();
                    // Removes are SIDs held before but not now; in the example above that is {A}.
                    var accessRightsToRemove = pair.Value
                        .Where(x => staticReportSecuritys.All(v => (v.user_group_sid != x.user_group_sid)))
                        .Select(x =>
                        {
                            var result = new AuditAccessRightModel
                            {
                                SID = x.user_group_sid,
                                AccountType = x.type == 0 ? AuditAccountType.USER : AuditAccountType.GROUP,
                                ProcessIDs = processIds,
                                ProcessNames = processNames
                            };
                            if (x.type == 0)
                            {
                                var user = cf_users.GetUserBySID(FormsAppContext.Current, x.user_group_sid);
                                result.Name = user.username;
                            }
                            else
                            {
                                var group = cf_usergroups.GetGroupBySid(FormsAppContext.Current, x.user_group_sid);
                                result.Name = group.full_group_name;
                            }
                            return result;
                        })
                        .ToList();
                    failureAddList.AddRange(FormsAuditEventFactory.SnapshotAccessRightsAddBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, pair.Key, snapshotName, accessRightsToAdd, failureId));
                    failureRemoveList.AddRange(FormsAuditEventFactory.SnapshotAccessRightsRemoveBulk(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, pair.Key, snapshotName, accessRightsToRemove, failureId));
                }
            }
            // A report whose rights were unchanged adds nothing to either list, and an empty list
            // is not recorded.
            if (failureAddList.Any())
            {
                failureAddList.ToArray().Record();
            }
            if (failureRemoveList.Any())
            {
                failureRemoveList.ToArray().Record();
            }
        }
    }
}
