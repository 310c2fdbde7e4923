/*
 * Serves report views over HTTP: it reads view profiles as JSON, saves new or edited reports,
 * deletes reports, subviews and attributes groups, and records audit events around those changes.
 * GetViews and Save both pass each profile through UpdateViewProfileData, which sets the starred
 * flag, rebuilds the viewer list from view security rows and loads subviews from the database when
 * none are present. Save and the delete actions require the database administrator role on every
 * business process of the affected report. When a check fails they record a failure audit and
 * throw; otherwise they commit through FormsAppContext.Current. The audit helpers return early
 * when the audit event logger is disabled, and the success audits run after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using WebCommonCtrls;
using QuaraZo.CommonUtils;
using QuaraZo.SharedServices.QueryServices;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.EntityModels;
using QuaraZo.Api.DataContract;
using QuaraZo.SharedServices;
using QuaraZo.CommonUtils.DataFilter;
using Forms.Auditing.Service;
using Forms.Auditing.Event;
using Newtonsoft.Json;
using System.Net.Http.Formatting;
using Forms.Auditing.Model;
using System.EnterpriseServices;
using FormsResource.Properties;

namespace E_Forms.Controllers
{
    /// <summary>
    /// MVC controller for report views. Every action works against FormsAppContext.Current, and the
    /// writing actions make their changes durable through a single Commit call on it.
    /// </summary>
    public class BPResultViewController : _MasterController
    {
        /// <summary>
        /// Static, so it is shared by every controller instance and request in the process; only
        /// the create path of Save takes it, and edits of existing reports run without it.
        /// </summary>
        private static object _CreateLock = new object();

        /// <summary>
        /// The argument that is set decides the case. id returns a single view, where 0 means a
        /// blank default view built for bpid. Otherwise bpid returns a default entry plus that bp's
        /// views for which the user is data admin. With neither, it returns views filtered by the
        /// user's id, group SIDs and administered bps.
        /// </summary>
        [ActionName("Default")]
        [HttpGet]
        [Infrastructure.CacheControl(HttpCacheability.NoCache)]
        public ActionResult GetViews(int? id, int? bpid, int? subViewId)
        {
            var currentUser = (ObnevioIdentity)(this.HttpContext.User.Identity);
            // Ids of the views the current user has starred; every UpdateViewProfileData call
            // below receives this list to set Starred.
            var favViewList = cf_user_profile.GetFavViewList(FormsAppContext.Current, currentUser.SID);
            var authSvr = new AuthorizationServices(FormsAppContext.Current, currentUser);
            if (id.HasValue)
            {
                //Get profile by ViewId
                //Get view profile for BOTH default and other views
                //Return a blank view for default view when viewId = 0 and bpId exist.
                var viewProfile = new ViewProfile();
                var chartConfigs = new List<ChartConfig>();
                DataContractJsonSerialization jsonObject = new DataContractJsonSerialization();
                var subViewProfile = new SubViewProfile();
                // Read access on the requested view id is checked before any branch loads data,
                // including the id 0 case.
                var authorization = authSvr.GetReportAuthorization(id.Value);
                authSvr.CheckAuthorization(authorization, AccessType.Read);

                // id 0 builds the default view in memory: one subview whose report columns are the
                // user's shown columns for bpid, converted to column parameters; no view rows are
                // read.
                if (id == 0)
                {
                    viewProfile.ReportSubViews = new List<report_subview>();
                    subViewProfile.ReportColumns = cf_user_profile_by_bp.GetShownColumnList(FormsAppContext.Current, currentUser.SID, bpid);
                    subViewProfile.Columns = subViewProfile.ConvertColumnParameters();
                    viewProfile.SubViews.Add(subViewProfile);
                }
                else if (subViewId.HasValue)
                {
                    // With a subview id, only that subview is filled from the database.
                    viewProfile.GetDataFromDb(id.Value, subViewId, isFillingAllSubViews: false);
                }
                else
                {
                    // Without a subview id, every subview of the view is filled.
                    viewProfile.GetDataFromDb(id.Value, subViewId, isFillingAllSubViews: true);
                    if (viewProfile.SubViews.Any())
                    {
                        // Materialises the subview sequence into a List before it is serialized.
                        viewProfile.SubViews = viewProfile.SubViews.ToList();
                    }
                }
                // Sets Starred and Users on the profile; SubViews is non-empty on the id 0 path,
                // so no further database load happens there.
                UpdateViewProfileData(viewProfile, favViewList);

                // Serialized with the data contract serializer, then passed through RemoveJsonType
                // before returning, as in the other two branches.
                string json = jsonObject.SerializeObject(typeof(ViewProfile), viewProfile);
                json = WebCommonCtrls.StringUtility.RemoveJsonType(json);

                return JsonContent(json);
            }
            else if (bpid.HasValue)
            {
                // Get user and user group for the view under this bp
                // Get all view profiles within this bp
                var viewProfileList = new List<ViewProfile>();
                var subViewProfile = new SubViewProfile();
                // bpid is set inside this branch, so the synthetic default entry, named from
                // Resources.STR_DEFAULT, always heads the returned list.
                if (bpid.HasValue)
                {
                    var viewProfile = new ViewProfile();
                    subViewProfile.ReportColumns = cf_user_profile_by_bp.GetShownColumnList(FormsAppContext.Current, currentUser.SID, bpid.Value);
                    // Charts and Columns are nulled so the default entry carries only the shown
                    // column list for this bp.
                    subViewProfile.Charts = null;
                    subViewProfile.Columns = null;
                    viewProfile.SubViews.Add(subViewProfile);
                    viewProfile.Name = Resources.STR_DEFAULT;
                    // This profile already has one subview, so UpdateViewProfileData only sets
                    // Starred and Users for it.
                    UpdateViewProfileData(viewProfile, favViewList);
                    viewProfileList.Add(viewProfile);
                }

                var withReport = true;
                // withReport is passed as true to the lookup of every view under this bp.
                foreach (var viewProfile in ViewProfile.GetAllViewProfilesByBPId(FormsAppContext.Current, bpid.Value, withReport))
                {
                    UpdateViewProfileData(viewProfile, favViewList);

                    // A view is kept only when IsDataAdmin holds for the ids of its bp list;
                    // UpdateViewProfileData has already run for every view, including those then
                    // dropped.
                    var isDataAdmin = authSvr.IsDataAdmin(viewProfile.BpList.Select(bp => bp.Id).ToList());
                    if (isDataAdmin)
                    {
                        viewProfileList.Add(viewProfile);
                    }
                }

               
                DataContractJsonSerialization toObject = new DataContractJsonSerialization();
                string json = toObject.SerializeObject(typeof(List<ViewProfile>), viewProfileList);
                json = WebCommonCtrls.StringUtility.RemoveJsonType(json);

                return JsonContent(json);
            }
            else
            {
                // With neither id nor bpid, views are filtered by the user id, all group SIDs and
                // the bps where the user holds the database administrator role, excluding the
                // participants group.
                var userId = ((ObnevioIdentity)(HttpContext.User.Identity)).UserId;
                var userGrpList = LfFormsRoles.Current.GetAllGroupSids(FormsAppContext.Current);
                var bpIdList = LfFormsRoles.Current.BusinessProcessesThatHasRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, includeParticipantsGroup: false);
                var viewProfileList = ViewProfile.GetViewProfileByFilter(FormsAppContext.Current, userGrpList, bpIdList, userId);
                foreach (var viewProfile in viewProfileList)
                {
                    UpdateViewProfileData(viewProfile, favViewList);
                }

               
                DataContractJsonSerialization toObject = new DataContractJsonSerialization();
                string json = toObject.SerializeObject(typeof(List<ViewProfile>), viewProfileList);
                json = WebCommonCtrls.StringUtility.RemoveJsonType(json);

                return JsonContent(json);
            }
        }
        //Adding is_favorite property, usergroup ids, and user ids to the viewProfile object
        private void UpdateViewProfileData(ViewProfile profile, List<int> favoriteViews)
        {
            //Getting isFav for each view
            profile.Starred = favoriteViews.Contains(profile.ViewId);

            //Gettig the usergroup ids and personal ids for corresponding user and group
            var users = new ViewUserList();
            // Security rows are read only when ViewId is above 0; otherwise the viewer list stays
            // empty.
            if (profile.ViewId > 0)
            {
                foreach (var security in cf_view_security.GetViewSecusByViewId(FormsAppContext.Current, profile.ViewId))
                {
                    // Type 0 marks a user row and any other type is looked up as a group; rows
                    // whose user or group does not resolve are skipped. Each entry holds dn as
                    // display name, tp as "u" or "g", and vl as the SID.
                    if (security.type == 0)
                    {
                        //selected viewer is a user
                        var user = cf_users.GetSingleUserById(FormsAppContext.Current, security.user_group_id);
                        if (user != null)
                            users.Add(new ViewUser() { dn = user.displayname, tp = "u", vl = user.sid });
                    }
                    else
                    {
                        //selected viewer is a group
                        var group = cf_usergroups.GetGroupById(FormsAppContext.Current, security.user_group_id);
                        if (group != null)
                            users.Add(new ViewUser() { dn = group.friendly_name, tp = "g", vl = group.sid });
                    }
                }
            }

            // Users is always overwritten with the list built here, which is empty when ViewId is
            // 0 or no row resolved.
            profile.Users = users;
            // When the profile has no subviews, all of them are filled from the database; a ViewId
            // of 0 takes the first view linked to the first non-deleted report bp instead.
            if (profile.SubViews == null || !profile.SubViews.Any())
            {
                var viewId = profile.ViewId == 0 ? profile.ReportBps.FirstOrDefault(bp => bp.is_deleted != 1).cf_view_profile_by_bp.FirstOrDefault().view_id : profile.ViewId; // first view in this bp
                profile.GetDataFromDb(viewId, isFillingAllSubViews: true);
            }
        }

        /// <summary>
        /// Parses every JSON argument and validates the attributes groups. It then assigns name,
        /// users, external url, bp list, the archived flag and subviews to the view, and writes to
        /// the database only when saveToDB is true. Both calls in Save pass false, so Save runs its
        /// role checks on the new bp list before writing.
        /// </summary>
        private void UpdateViewDataForSave(ViewProfile view, string name, string columns, string sorts, string filters,
            ViewUserList users, string externalUrl, string groupBy, string aggregations, int reportType,
            string charts, string bpIdList, bool alsoByYear, int? subViewId, string styleJson, string attributesGroups, bool IncludeArchivedInst, bool saveToDB = true, bool copy = false)
        {
            // Each JSON argument is deserialized with Newtonsoft; malformed input throws here,
            // before any property of the view is assigned.
            var columnList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ColumnParameter>>(columns);
            var sortList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SortParameter>>(sorts);
            var groupByList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DataGroupingParameter>>(groupBy);
            var aggregationList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DataAggregationParameter>>(aggregations);
            var chartConfigList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ChartConfig>>(charts);
            var viewBpList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ViewBusinessProcess>>(bpIdList);
            var attributesGroupList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AttributesGroupParameter>>(attributesGroups);
            // The filter needs DataFilterNodeConverter to read its node tree.
            var filter = Newtonsoft.Json.JsonConvert.DeserializeObject<DataFilter>(filters, new DataFilterNodeConverter());
            
            // Collects the attribute GUIDs referenced under the filter's RootOperator; a null
            // filter leaves the list empty.
            List<Guid> attributeRefList = new List<Guid>();
            if (filter != null)
                DataFilterUtils.GetAllGuidFromFilter(filter.RootOperator, attributeRefList);          

            // Attributes groups are validated and checked against the database before copy
            // handling and before any property is assigned.
            view.ValidateColumnAttributesGroups(FormsAppContext.Current, attributesGroupList);
            view.IsIndividualAttributesGroupsInDb(FormsAppContext.Current, columnList, sortList, groupByList, aggregationList, attributesGroupList);
            if (copy)
            {
                // Only for copies, the parsed columns, sorts, groupings, aggregations and groups
                // go through HandleCopyReport before subviews are built from them.
                view.HandleCopyReport(FormsAppContext.Current, columnList, sortList, groupByList, aggregationList, attributesGroupList);
            }
            
            view.Name = name;
            view.Users = users;
            view.ExternalUrl = externalUrl;
            view.SetBpList(viewBpList);
            view.IncludeArchivedInst = IncludeArchivedInst;
            // SetSubViews receives the raw filters string, not the parsed filter, along with the
            // parsed lists.
            view.SetSubViews(subViewId, reportType, filters, alsoByYear, styleJson, columnList, sortList, groupByList, aggregationList, chartConfigList, attributesGroupList);
            if (saveToDB)
                view.UpdateDataToDb(FormsAppContext.Current);
        }

        /// <summary>
        /// Edits an existing report when viewId is set, which then requires subViewId, or creates
        /// one otherwise. It checks the database administrator role on the report's bps, commits,
        /// refills viewer data and returns the saved view as JSON. The success audit is recorded
        /// last.
        /// </summary>
        [ActionName("Default")]
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult Save(int? viewId, int? subViewId, string name, string columns = "", string sorts = "", string filters = "",
            ViewUserList users = null, string externalUrl = "",
            string groupBy = "", string aggregations = "", int reportType = 0, string chartInfo = "", bool alsoByYear = false,
            string bpList = "", string styleJson = "", string attributesGroups = "", bool includeArchivedInst = true, bool copy = false, int? IdToCopy = null, bool edit = false)
        {
            ViewProfile view = new ViewProfile();
            ViewUserList oldUsers = new ViewUserList();
            if (viewId != null)
            {
                // An edit without a subview id fails before anything is loaded.
                if (subViewId == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.TASK_REPORT_ERROR_NO_SUBVIEWID);
                }
                // Only the named subview is loaded for the edit.
                view.GetDataFromDb(viewId.Value, subViewId, isFillingAllSubViews: false);
                // Viewer list as stored before the edit, kept for the access right audit; null
                // when auditing is off.
                oldUsers = AuditBeforeSave(view);
                // This first check runs on the bps stored in the database, before the request's bp
                // list replaces them.
                foreach (var bp in view.BpList)
                {
                    if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.Id))
                    {
                        // A request that is neither copy nor edit is audited as an access right
                        // failure for the failing bp; copy or edit requests are audited as report
                        // create, change or copy failures.
                        if(copy == false && edit == false && viewId != null) 
                            AuditFailureReportAccessRight(users, view, oldUsers, bp, FormsErrorCode.NoAuthorityErrorNotFormsDB);
                        else
                            AuditCustomReportCreateChangeOrCopy(view, reportType, copy, IdToCopy, edit, viewId, null, FormsErrorCode.NoAuthorityErrorNotFormsDB);
                        throw LFFormsExceptionFactory.Current.NoAuthorityError();
                    }
                }
                
                var truncatedName = "";
                // Comparison ignores case, so a name that differs from the stored one only in
                // letter case is kept as sent and not passed through GetTruncatedName.
                if (view.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // all good, we're just renaming the queryName to a different case
                    truncatedName = name;
                }
                else
                {
                    //ENG-64194 When saving a change to a report query, check if the query name meets 128 character limit
                    truncatedName = cf_view_profile_by_bp.GetTruncatedName(FormsAppContext.Current, name);
                }
                name = truncatedName;

                // saveToDB is false here, so nothing is written until the second role check below
                // passes.
                UpdateViewDataForSave(view, name, columns, sorts, filters, users, externalUrl,
                    groupBy, aggregations, reportType, chartInfo, bpList, alsoByYear, subViewId, styleJson, attributesGroups, includeArchivedInst, false);
                // This second check runs on the bp list taken from the request, so every bp the
                // edited report will belong to also needs the role.
                foreach (var bp in view.BpList)
                {
                    if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.Id))
                    {
                        AuditCustomReportCreateChangeOrCopy(view, reportType, copy, IdToCopy, edit, viewId, null, FormsErrorCode.NoAuthorityErrorNotFormsDB);
                        throw LFFormsExceptionFactory.Current.NoAuthorityError();
                    }
                }
                // After the update, the whole view with all subviews is reloaded, so the response
                // holds every subview and not only the edited one.
                view.UpdateDataToDb(FormsAppContext.Current);
                view.GetDataFromDb(view.ViewId, isFillingAllSubViews: true);
            }
            else
            {
                // A new report needs a name that is not null, empty or whitespace.
                if (string.IsNullOrWhiteSpace(name))
                    throw LFFormsExceptionFactory.Current.NullArgument("Report name");

                // lock this section to avoid race condition when multiple users are saving/editing reports with the same name at the same time
                // we want to ensure they all get unique names to save to db
                lock (_CreateLock)
                {
                    // Truncation, the role check and the insert all happen while _CreateLock is
                    // held; Commit runs after the lock is released.
                    var truncatedName = cf_view_profile_by_bp.GetTruncatedName(FormsAppContext.Current, name);
                    UpdateViewDataForSave(view, truncatedName, columns, sorts, filters, users, externalUrl, 
                        groupBy, aggregations, reportType, chartInfo, bpList, alsoByYear, subViewId, styleJson, attributesGroups, includeArchivedInst, false, copy);
                    foreach (var bp in view.BpList)
                    {
                        if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.Id))
                        {
                            AuditCustomReportCreateChangeOrCopy(view, reportType, copy, IdToCopy, edit, viewId, null, FormsErrorCode.NoAuthorityErrorNotFormsDB);
                            throw LFFormsExceptionFactory.Current.NoAuthorityError();
                        }
                    }
                    view.CreateDataInDb(FormsAppContext.Current);
                }
            }
            // Reached only when no check threw; one Commit serves both the edit and the create
            // path.
            FormsAppContext.Current.Commit();
            // An empty favourites list leaves Starred false in the response; the call also
            // rebuilds Users from the saved security rows.
            UpdateViewProfileData(view, new List<int>());


            DataContractJsonSerialization jsonObject = new DataContractJsonSerialization();
            string json = jsonObject.SerializeObject(typeof(ViewProfile), view);
            json = WebCommonCtrls.StringUtility.RemoveJsonType(json);

            // For creates, oldUsers is still the empty list made at the start, so every viewer of
            // the new report is audited as added.
            AuditCustomReportCreateChangeOrCopy(view, reportType, copy, IdToCopy, edit, viewId, oldUsers);
            return JsonContent(json);
        }

        /// <summary>
        /// Returns true when GetTruncatedName completes and false when it throws for any reason;
        /// the truncated name is discarded. Both results are wrapped in cd&lt;bool&gt;.
        /// </summary>
        [ActionName("IsNameAvailable")]
        [HttpGet]   
        public ContentResult IsNameAvailable(string name)
        {
            try
            {
                //ENG-64380 Backend name validation upon saving report queries
                cf_view_profile_by_bp.GetTruncatedName(FormsAppContext.Current, name);
                return JsonContent(Newtonsoft.Json.JsonConvert.SerializeObject(new cd<bool>(true)));
            }
            catch
            {
                return JsonContent(Newtonsoft.Json.JsonConvert.SerializeObject(new cd<bool>(false)));
            }
        }

        /// <summary>
        /// Deletes every view in ids after checking the role on each view's bps.
        /// </summary>
        [ActionName("PostIndexDelete")]
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public string PostIndexDelete(List<int> ids)
        {
            return _PostIndexDelete(ids);
        }

        private string _PostIndexDelete(List<int> ids)
        {
            ObnevioIdentity currentUser = (ObnevioIdentity)(this.HttpContext.User.Identity);
            if (ids != null)
            {
                // Report rows for the audit are fetched before the loop deletes them; the list is
                // empty when auditing is off.
                var vpList = AuditBeforeCustomReportDelete(ids);
                foreach (int id in ids)
                {
                    var view = new ViewProfile();
                    // Views whose BpList is null are neither checked nor deleted.
                    view.GetDataFromDb(id, isFillingAllSubViews: true);
                    if (view.BpList != null)
                    {
                        foreach (var bp in view.BpList)
                        {
                            // One bp without the role stops the whole request before Commit; the
                            // failure audit then lists only the fetched reports with such a bp.
                            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.Id))
                            {
                                AuditCustomReportDelete(vpList, currentUser, FormsErrorCode.NoAuthorityErrorNotFormsDB);
                                throw LFFormsExceptionFactory.Current.NoAuthorityError();
                            }
                        }

                        ViewProfile.DeleteDataInDb(FormsAppContext.Current, id, true);
                    }
                }
                
                // Commit once after the loop, then record one bulk delete audit covering every
                // fetched report.
                FormsAppContext.Current.Commit();
                AuditCustomReportDelete(vpList, currentUser);
            }

            // Also returns "ok" when ids is null, in which case nothing is deleted.
            return "ok";
        }

        [ActionName("PostIndexSubViewDelete")]
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public string PostIndexSubViewDelete(int subViewId)
        {
            return _PostIndexSubViewDelete(subViewId);
        }

        [ActionName("PostIndexAttributesGroupingKeyDelete")]
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public string PostIndexAttributesGroupingKeyDelete(Guid agkId)
        {
            return _PostIndexAgkDelete(agkId);
        }

        [ActionName("GetAttributesGroupingKeyGuid")]
        [HttpGet]
        public string GetAgkGuid()
        {
            // Returns the GUID string produced by attributes_grouping_key.GetAGKGuid.
            return attributes_grouping_key.GetAGKGuid(FormsAppContext.Current);
        }

        private string _PostIndexSubViewDelete(int subViewId)
        {
            // The role check on the subview's report runs before the delete, and Commit runs only
            // after the delete.
            CheckSubViewDeleteAuthority(subViewId);
            SubViewProfile.DeleteDataInDb(FormsAppContext.Current, subViewId);
            FormsAppContext.Current.Commit();
            return "ok";
        }

        private string _PostIndexAgkDelete(Guid agkId)
        {
            // The authority check uses the subview that owns this attributes grouping key, before
            // the group is deleted.
            CheckSubViewDeleteAuthority(FormsAppContext.Current.GetPersistenceContext().attributes_grouping_key.Where(k => k.attributes_grouping_key_guid == agkId).Select(k => k.subview_id).FirstOrDefault());
            var attributesGroupDeleted = attributes_grouping_key.DeleteAttributesGroup(FormsAppContext.Current, agkId);
            
            // When nothing was deleted, returns "not exist" without committing.
            if (!attributesGroupDeleted)
            {
                return "not exist";
            }

            FormsAppContext.Current.Commit();
            return "ok";
        }

        /// <summary>
        /// As for a report's delete, the user must be a data administrator of every process of the report that the part
        /// <paramref name="subViewId"/> belongs to.
        /// </summary>
        private void CheckSubViewDeleteAuthority(int? subViewId)
        {
            var db = FormsAppContext.Current.GetPersistenceContext();
            // The cast to int? makes an unmatched subview give null instead of 0.
            int? viewId = db.report_subview.Where(s => s.subview_id == subViewId).Select(s => (int?)s.view_id).FirstOrDefault();
            // Every bp linked to the subview's view is checked; the first one without the role
            // throws.
            foreach (var bp in db.cf_view_profile_by_bp.Where(v => v.view_id == viewId).SelectMany(v => v.cf_business_processes).ToList())
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.bp_id))
                {
                    throw LFFormsExceptionFactory.Current.NoAuthorityError();
                }
            }
        }

        /// <summary>
        /// Loads the report rows named by ids only when auditing is on; the list feeds both the
        /// success and the failure delete audits.
        /// </summary>
        private List<cf_view_profile_by_bp> AuditBeforeCustomReportDelete(List<int> ids)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return new List<cf_view_profile_by_bp>();
            }

            return cf_view_profile_by_bp.GetViewProfilesByIds(FormsAppContext.Current, ids);
        }

        /// <summary>
        /// On success every fetched report is recorded; on failure only the reports with at least
        /// one bp lacking the role are recorded. Each call gets its own new action id.
        /// </summary>
        private void AuditCustomReportDelete(List<cf_view_profile_by_bp> vpList, ObnevioIdentity currentUser, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            Guid actionId = Guid.NewGuid();
            if (errorCode == null)
            {
                var reportInfo = vpList.Select(vp => ConstructAuditReportModel(vp)).ToList();
                FormsAuditEventFactory.CustomReportDeleteBulk(HttpContext.Request.UserAgent, currentUser, reportInfo, actionId).Record();
            }
            else 
            {
                var reportInfo = vpList.Where(vp => IsPermissionError(vp)).Select(vp => ConstructAuditReportModel(vp)).ToList();
                FormsAuditEventFactory.CustomReportDeleteBulk(HttpContext.Request.UserAgent, currentUser, reportInfo, actionId).RecordFailure(errorCode.Value);
            } 
        }

        /// <summary>
        /// True as soon as one bp of the report lacks the database administrator role; false for a
        /// report with no bps.
        /// </summary>
        private bool IsPermissionError(cf_view_profile_by_bp vp)
        {
            foreach (var bp in vp.cf_business_processes)
            {
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.STR_FormsBPRoleDbAdministrator, bp.bp_id))
                {
                    return true;
                }
            }

            return false;
        }

        private AuditReportModel ConstructAuditReportModel(cf_view_profile_by_bp vp)
        {
            // The model holds the view id, the view name, and the ids and names of its bps in the
            // same order.
            return new AuditReportModel(vp.view_id, vp.view_name, vp.cf_business_processes.Select(bp => bp.bp_id).ToList(), vp.cf_business_processes.Select(bp => bp.name).ToList());
        }

        /// <summary>
        /// Chooses the event type. copy gives a copy event, edit gives a change event, and neither
        /// with no viewId gives a create event; reportType 1 counts as a chart. A save with viewId
        /// set that is neither copy nor edit records no report event, only the access right changes
        /// on success.
        /// </summary>
        private void AuditCustomReportCreateChangeOrCopy(ViewProfile view, int reportType, bool copy, int? IdToCopy, bool edit, int? viewId, ViewUserList oldUsers, FormsErrorCode? errorCode = null)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var isChart = reportType == 1 ? true : false;
            List<int> bpIdList = view.BpList.Select(bp => bp.Id).ToList();
            List<string> bpNameList = view.BpList.Select(bp => bp.Name).ToList();
            Guid actionId = Guid.NewGuid();
            if (copy == true)
            {
                // A copy is audited unless it is a chart with no source id; the source view is
                // reloaded by IdToCopy for its id and name.
                if (isChart != true || IdToCopy != null)
                {
                    var copiedView = new ViewProfile();
                    copiedView.GetDataFromDb(IdToCopy.Value, isFillingAllSubViews: true);
                    if (errorCode != null)
                    {
                        // Failure copy events record a null new-report name.
                        string viewToCopyName = null;
                        FormsAuditEventFactory.CustomReportCopy(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, viewToCopyName, copiedView.ViewId, copiedView.Name, bpIdList, bpNameList).RecordFailure(errorCode.Value);
                    }
                    else
                    {
                        FormsAuditEventFactory.CustomReportCopy(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, copiedView.ViewId, copiedView.Name, bpIdList, bpNameList, actionId).Record();
                        // Access right changes of a successful copy share the copy event's action
                        // id.
                        AuditSuccessReportAccessRight(view, oldUsers, bpIdList, bpNameList, actionId);
                    }
                }
            } 
            else
            {
                if (edit == false)
                {
                    if (viewId == null)
                    {
                        if(errorCode != null)
                        {
                            foreach (var bp in view.BpList)
                            {
                                // On a failed create, each bp name is read from the database by id
                                // and written onto the view's bp list before the names are
                                // collected again.
                                bp.Name = cf_business_processes.GetBusinessProcessNameByBpId(FormsAppContext.Current, bp.Id);
                            }
                            bpNameList = view.BpList.Select(bp => bp.Name).ToList();
                            string viewToCopyName = null;
                            FormsAuditEventFactory.CustomReportCreate(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, viewToCopyName, bpIdList, bpNameList).RecordFailure(errorCode.Value);
                        }
                        else
                        {
                            FormsAuditEventFactory.CustomReportCreate(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, bpIdList, bpNameList, actionId).Record();
                        }
                    }
                }
                else
                {
                    // errorCode is passed straight through, so this single call records either a
                    // success or a failure.
                    FormsAuditEventFactory.CustomReportChange(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, bpIdList, bpNameList, actionId).RecordSuccessOrFailure(errorCode);
                }
                // Access right changes are audited only for successful saves, under the same
                // action id as the report event.
                if (errorCode == null)
                {
                    AuditSuccessReportAccessRight(view, oldUsers, bpIdList, bpNameList, actionId);
                }
            }
        }

        /// <summary>
        /// Snapshot of the viewer list, or null when the audit logger is off; the audit methods
        /// that take it return early in that case.
        /// </summary>
        private ViewUserList AuditBeforeSave(ViewProfile view)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return null;
            }

            return view.Users;
        }

        /// <summary>
        /// Compares the requested viewers with the stored ones by SID (vl). Entries only in users
        /// count as added, entries only in oldUsers count as removed, and each is tied to the
        /// single failing bp. Example: stored {A, B} and requested {B, C} give added C and removed
        /// A.
        /// </summary>
        private void AuditFailureReportAccessRight(ViewUserList users, ViewProfile view, ViewUserList oldUsers, ViewBusinessProcess bp, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            if (users == null)
            {
                // A null request list counts as removing every stored viewer.
                users = new ViewUserList();
            }
            var added = users.Where(u => oldUsers.All(old => old.vl != u.vl)).Select(u =>
            {
                var model = new AuditAccessRightModel()
                {
                    Name = u.dn,
                    SID = u.vl,
                    AccountType = u.tp == "g" ? AuditAccountType.UserGroup : AuditAccountType.User,
                    ProcessIDs = new List<int>() { bp.Id },
                    ProcessNames = new List<string>() { bp.Name }
                };

                if (u.tp == "u")
                {
                    // The display name copied from dn is replaced by the repository's username for
                    // users and by the full group name for groups.
                    var user = _UserRepo.GetUserBySID(u.vl);
                    model.Name = user.username;
                }
                else
                {
                    var group = _UserRepo.GetSingleUsergroupBySId(u.vl);
                    model.Name = group.full_group_name;
                }

                return model;
            }).ToList();

            var removed = oldUsers.Where((old => !users.Exists((u => u.vl == old.vl)))).Select(old =>
            {
                var model = new AuditAccessRightModel()
                {
                    Name = old.dn,
                    SID = old.vl,
                    AccountType = old.tp == "g" ? AuditAccountType.UserGroup : AuditAccountType.User,
                    ProcessIDs = new List<int>() { bp.Id },
                    ProcessNames = new List<string>() { bp.Name }
                };

                if (old.tp == "u")
                {
                    var user = _UserRepo.GetUserBySID(old.vl);
                    model.Name = user.username;
                }
                else
                {
                    var group = _UserRepo.GetSingleUsergroupBySId(old.vl);
                    model.Name = group.full_group_name;
                }

                return model;
            }).ToList();
            // Both failure events share one action id, and each is recorded only when its list is
            // non-empty.
            Guid actionId = Guid.NewGuid();
            if (added.Any())
            {
                FormsAuditEventFactory.ReportAccessRightsAddBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, added, actionId).RecordFailure(errorCode);
            }

            if (removed.Any())
            {
                FormsAuditEventFactory.ReportAccessRightsRemoveBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, removed, actionId).RecordFailure(errorCode);
            }
        }

        /// <summary>
        /// Uses the same SID diff as the failure audit, but against the saved view.Users and with
        /// the report's full bp id and name lists. tp "u" means user and any other value means
        /// group.
        /// </summary>
        private void AuditSuccessReportAccessRight(ViewProfile view, ViewUserList oldUsers, List<int> bpIdList, List<string> bpNameList, Guid actionId)
        {
            var added = new List<AuditAccessRightModel>();
            var removed = new List<AuditAccessRightModel>();

            foreach (var newUser in view.Users)
            {
                if (!oldUsers.Any(v => v.vl == newUser.vl))
                {
                    var model = new AuditAccessRightModel()
                    {
                        SID = newUser.vl,
                        AccountType = newUser.tp == "u" ? AuditAccountType.User : AuditAccountType.UserGroup,
                        ProcessIDs = bpIdList,
                        ProcessNames = bpNameList
                    };

                    if (newUser.tp == "u")
                    {
                        var user = _UserRepo.GetUserBySID(newUser.vl);
                        model.Name = user.username;
                    }
                    else
                    {
                        var group = _UserRepo.GetSingleUsergroupBySId(newUser.vl);
                        model.Name = group.full_group_name;
                    }

                    added.Add(model);
                }
            }

            foreach (var oldUser in oldUsers)
            {
                if (!view.Users.Any(v => v.vl == oldUser.vl))
                {
                    var model = new AuditAccessRightModel()
                    {
                        SID = oldUser.vl,
                        AccountType = oldUser.tp == "u" ? AuditAccountType.User : AuditAccountType.UserGroup,
                        ProcessIDs = bpIdList,
                        ProcessNames = bpNameList
                    };

                    if (oldUser.tp == "u")
                    {
                        var user = _UserRepo.GetUserBySID(oldUser.vl);
                        model.Name = user.username;
                    }
                    else
                    {
                        var group = _UserRepo.GetSingleUsergroupBySId(oldUser.vl);
                        model.Name = group.full_group_name;
                    }

                    removed.Add(model);
                }
            }

            // Add and remove events are recorded only when non-empty, both under the action id
            // passed in.
            if (added.Count > 0)
            {
                FormsAuditEventFactory.ReportAccessRightsAddBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, added, actionId).Record();
            }

            if (removed.Count > 0)
            {
                FormsAuditEventFactory.ReportAccessRightsRemoveBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity, view.ViewId, view.Name, removed, actionId).Record();
            }
        }
    }
}
