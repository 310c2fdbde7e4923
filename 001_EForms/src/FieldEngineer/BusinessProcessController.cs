/*
 * Controller actions for business process administration: they start and query user
 * synchronization through a routing engine proxy, toggle action-history visibility for initiators
 * and participants, render the publish, custom error, diagram print and variable management views,
 * and hold authorization helpers. Most actions first check a role (global administrator or process
 * owner) and throw when it is missing. When the audit event logger is enabled, a denied attempt is
 * recorded as a failure before the throw. The access-right setters run in a fixed order:
 * authorize, take a before-snapshot for auditing, update through the repository, commit the app
 * context, then record the audit event.
 */
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using E_Forms.Models.ViewModels.BusinessProcess;
using Forms.Auditing.Event;
using Forms.Auditing.Model;
using Forms.Auditing.Service;
using FormsModel.SharedContracts;
using FormsResource;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace E_Forms.Controllers
{
    public partial class BusinessProcessController : _MasterController
    {
        #region Synchronize Users

        /// <summary>
        /// Only global administrators may run this. The check and syncByUiButton flags decide which
        /// proxy call runs and whether audit events are written.
        /// </summary>
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult SyncUsers(SyncUserType type = SyncUserType.Incremental_Check, bool check = true, bool syncByUiButton = false)
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.GlobalAdministrator))
            {
                FormsErrorCode errCode = FormsErrorCode.Unauthorized_NOT_ADMINISTRATOR;
                // A denied call is audited only when it came from the UI button and logging is on.
                // The exception is thrown either way.
                if (FormsAuditingService.Current.AuditEventLoggerEnabled && syncByUiButton)
                {
                    AuditEventExtension.RecordFailure(FormsAuditEventFactory.UsersManualTriggerSynchronize(HttpContext.Request.UserAgent, HttpContext.User.Identity), errCode);
                }
                throw LFFormsExceptionFactory.Current.NewException(errCode);
            }

            var proxy = new FormsModel.SharedContracts.RoutingEngineServiceProxy();

            // With check true (the default) the status-checking proxy call runs. With false the
            // status-ignoring call runs. Both receive the same sync type.
            if (check)
            {
                proxy.ManualSyncUsersCheckStatus(type);
            }
            else
            {
                proxy.ManualSyncUsersIgnoreStatus(type);
            }

            // Success is audited only for button-driven calls, so calls with syncByUiButton false
            // leave no audit record.
            if (syncByUiButton)
            {
                //This function is called when a user click the synchronize users button in manage page.
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    AuditEventExtension.Record(FormsAuditEventFactory.UsersManualTriggerSynchronize(HttpContext.Request.UserAgent, HttpContext.User.Identity));
                }
            }

            // The reply is always an empty JSON object and carries no sync result. Callers poll
            // GetSynchronizationStatus for progress.
            return JsonContent("{}");
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public ContentResult GetSynchronizationStatus()
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.GlobalAdministrator))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized_NOT_ADMINISTRATOR);
            }

            var proxy = new FormsModel.SharedContracts.RoutingEngineServiceProxy();
            var status = proxy.GetSyncStatus();
            // MaxJsonLength is raised to Int32.MaxValue so the serializer does not reject long
            // output on length.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            // The status is sent as its ToString text, wrapped as {"Result": "..."}.
            return JsonContent(serializer.Serialize(new { Result = status.ToString() }));
        }
        #endregion

        #region Access Rights
        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public void SetActionHistoryAccessRightForInitiator(int bpId, bool hide)
        {
            // Throws before any data is touched when the caller does not own this process.
            CheckAuthorityAndAuditAccessRightsSettingsChange(bpId);

            // The snapshot must be taken before the repository update so that it holds the old
            // hide value. When logging is disabled both values are null, which turns the
            // after-step into a no-op.
            var (auditBeforeObj, oldProcessAccessModel) = AuditBeforeBusinessProcessAccessRightsSettingsChangeStartEvent(bpId);

            _BusinessRepo.SetActionHistoryAccessRightForInitiator(bpId, hide);
            // Stamps the process metadata with the acting user's id under the AccessRights update
            // option. The Commit below persists this and the flag change together.
            _BusinessRepo.UpdateBpMetaData(bpId, ((ObnevioIdentity)this.HttpContext.User.Identity).UserId, cf_business_processes.UpdateOption.AccessRights);
            FormsAppContext.Current.Commit();

            // Runs after Commit, so if the commit throws, no change event is recorded.
            AuditAfterBusinessProcessAccessRightsSettingsChangeStartEvent(auditBeforeObj, oldProcessAccessModel);
        }

        /// <summary>
        /// Returns the process entity and its current hide-from-initiator state as an audit model,
        /// or (null, null) when audit logging is off.
        /// </summary>
        private (cf_business_processes, AuditProcessAccessRightModel) AuditBeforeBusinessProcessAccessRightsSettingsChangeStartEvent(int bpid)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return (null, null);
            }

            var bpObj = _BusinessRepo.Find(bpid);
            var oldProcessAccessModel = new AuditProcessAccessRightModel
            {
                HideActionHistoryViewingStartEvent = bpObj.hide_history_from_initiator ? AuditHideActionHistoryViewingStartEvent.True : AuditHideActionHistoryViewingStartEvent.False,
            };
            return (bpObj, oldProcessAccessModel);
        }

        private void AuditAfterBusinessProcessAccessRightsSettingsChangeStartEvent(cf_business_processes bp, AuditProcessAccessRightModel oldProcessAccessModel)
        {
            // Returns without recording if logging is off or either snapshot is null, as happens
            // when the before-step ran with logging disabled.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled || bp == null || oldProcessAccessModel == null)
            {
                return;
            }

            // The new state is read from the hide flag on the passed entity. It is paired with the
            // old model from the before-step to form the change event.
            var newProcessAccessModel = new AuditProcessAccessRightModel
            {
                HideActionHistoryViewingStartEvent = bp.hide_history_from_initiator ? AuditHideActionHistoryViewingStartEvent.True : AuditHideActionHistoryViewingStartEvent.False,
            };

            AuditEventExtension.Record(FormsAuditEventFactory.BusinessProcessAccessRightsSettingsChange(HttpContext.Request.UserAgent, HttpContext.User.Identity,
                bp.bp_id,
                bp.name,
                oldProcessAccessModel,
                newProcessAccessModel
            ));
        }

        [HttpPost]
        [MVCValidateAntiForgeryToken]
        public void SetActionHistoryAccessRightForParticipant(int bpId, bool hide)
        {
            // Same authorize, snapshot, update, commit and audit sequence as the initiator setter,
            // but it uses the UserTask audit helpers.
            CheckAuthorityAndAuditAccessRightsSettingsChange(bpId);
            var (auditBeforeObj, oldProcessAccessModel) = AuditBeforeBusinessProcessAccessRightsSettingsChangeUserTask(bpId);
            _BusinessRepo.SetActionHistoryAccessRightForParticipant(bpId, hide);
            _BusinessRepo.UpdateBpMetaData(bpId, ((ObnevioIdentity)this.HttpContext.User.Identity).UserId, cf_business_processes.UpdateOption.AccessRights);
            FormsAppContext.Current.Commit();

            AuditAfterBusinessProcessAccessRightsSettingsChangeUserTask(auditBeforeObj, oldProcessAccessModel);

        }
        /// <summary>
        /// Throws the generic no-authority error for anyone who is not a global administrator. It
        /// writes no audit event.
        /// </summary>
        private void CheckAuthority()
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.GlobalAdministrator))
            {
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
        }

        /// <summary>
        /// Guards removal of an access right. It requires process ownership and, on denial, tries
        /// to describe the account being removed in the failure audit.
        /// </summary>
        private void CheckAuthorityAndAuditAccessRightRemove(int businessProcessId, int id, bool isGroup)
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, businessProcessId))
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    var bpObj = _BusinessRepo.Find(businessProcessId);
                    if (bpObj != null)
                    {
                        AuthorizationViewModel authVM = new AuthorizationViewModel(businessProcessId);
                        // Finds the account with the given id and group flag among the process's
                        // current access rights. If none matches, no failure event is written.
                        var matchAccount = AuditBeforeBusinessProcessAccessRightsRemove(authVM, id, isGroup);
                        if (matchAccount != null)
                        {
                            var oldAccessRightModel = new AuditAccessRightModel()
                            {
                                Name = matchAccount.Name,
                                SID = matchAccount.Sid,
                                AccountType = matchAccount.IsGroup ? AuditAccountType.Group : AuditAccountType.User,
                                RoleType = AuditRoleTypeHelper.GetAuditRoleType(matchAccount.RoleId),
                            };

                            AuditEventExtension.RecordFailure(FormsAuditEventFactory.BusinessProcessAccessRightsRemove(HttpContext.Request.UserAgent, HttpContext.User.Identity,
                                businessProcessId,
                                bpObj.name,
                                oldAccessRightModel
                            ), FormsErrorCode.Unauthorized_NO_AUTHORITY);
                        }
                    }
                }
                // Always reached when ownership is missing, whether or not anything was audited.
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
        }

        #endregion


        public ViewResult Publish(string bpId)
        {
            int id;
            // A non-numeric id gets a 404 view and not an authorization error. For example, "abc"
            // fails TryParse and gives 404, while "42" goes on to the owner check with id 42.
            if (int.TryParse(bpId, out id))
            {
                if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, id))
                {
                    string userTimeZone = (string)HttpContext.Session["UserTimeZone"];
                    try
                    {
                        // Validates the session time zone id. A null or unknown id throws, and the
                        // catch below then falls back to the time zone stored for the user's SID.
                        System.TimeZoneInfo.FindSystemTimeZoneById(userTimeZone);
                    }
                    catch
                    {
                        userTimeZone = _UserRepo.TryGetTimeZoneBySID(((ObnevioIdentity)this.HttpContext.User.Identity).SID);
                        // The app context is committed right after the fallback lookup.
                        FormsAppContext.Current.Commit();
                    }
                    Publish model = new Publish(id, GetHostHelper.GetHost(FormsAppContext.Current, this.Request), userTimeZone) { AppContext = FormsAppContext.Current };
                    // Answer configuration is prepared before the view is returned so that the
                    // model is complete for rendering.
                    model.ConfigureAnswersModel();
                    try
                    {
                        ViewBag.DefaultSender = FormsCustomConfigManager.GetEmailSender(FormsAppContext.Current);

                    }
                    catch (Exception)
                    {
                        // If the configured email sender cannot be read, an empty sender is used
                        // so that the publish page still renders.
                        ViewBag.DefaultSender = "";
                    }
                    return View("Publish", model);
                }
                else throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized_NOT_PROCESS_OWNER);
            }
            else
            {
                Response.StatusCode = 404;
                return Error("404");
            }
        }
        public ViewResult ProcessCustomError(int bpId)
        {
            // Owner-only; anyone else gets the not-process-owner error.
            if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, bpId))
            {
                BPViewModel model = new BPViewModel(bpId);
                return View(model);
            }
            else throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized_NOT_PROCESS_OWNER);
        }

        #region PrintProcessDiagram
        [ActionName("PrintProcessDiagram")]
        [HttpGet]
        public ViewResult PrintProcessDiagram(Guid AuthKey, int bpid, int pid, string timeZone, bool isRTL)
        {
            // The model is built only from the query values, apart from the server time zone,
            // which is read from the stored options. The client's timeZone is passed alongside it.
            ProcessModelerModel model = new ProcessModelerModel();
            model.ProcessId = pid;
            model.BusinessProcessId = bpid;
            // The Guid is kept in string form on the model.
            model.ExternalCallAuthkey = AuthKey.ToString();
            model.TimeZone = timeZone;
            model.ServerTimezone = cf_options.RetrieveServerTimeZone(FormsAppContext.Current);
            ViewBag.isRTL = isRTL;
            return View("PrintProcessDiagram", model);
        }

        #endregion

        public ViewResultBase VariableManagement(int bpId)
        {
            if (LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, bpId))
            {
                ViewBag.businessProcessId = bpId;
                VariableManagementViewModel viewModel = new VariableManagementViewModel(bpId);
                var identity = (ObnevioIdentity)HttpContext.User.Identity;
                var userProfileSettings = FormsAppContext.Current.UserRepository.GetUserProfileSettings(identity.UserId);
                // Users with no profile settings row get "{}", so the view always receives a JSON
                // object string.
                ViewBag.processmetricsSettings = userProfileSettings != null ? userProfileSettings.process_metrics_info : "{}";
                return PartialView("VariableManagement", viewModel);
            }
            else throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.Unauthorized_NOT_PROCESS_OWNER);
        }

        #region Authorization
        /// <summary>
        /// Owner check for access-right setting changes. A denied attempt on an existing process is
        /// audited with empty old and new models, because no change was applied.
        /// </summary>
        private void CheckAuthorityAndAuditAccessRightsSettingsChange(int bpId)
        {
            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, bpId))
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    var bpObj = _BusinessRepo.Find(bpId);
                    if (bpObj != null)
                    {
                        AuditEventExtension.RecordFailure(FormsAuditEventFactory.BusinessProcessAccessRightsSettingsChange(HttpContext.Request.UserAgent, HttpContext.User.Identity,
                            bpId,
                            bpObj.name,
                            oldProcessAccessModel: new AuditProcessAccessRightModel(),
                            newProcessAccessModel: new AuditProcessAccessRightModel()
                        ), FormsErrorCode.Unauthorized_NO_AUTHORITY);
                    }
                }
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
        }

        /// <summary>
        /// Owner check for saving the access-right list. On denial it audits what the save would
        /// have added and changed, using the submitted accounts.
        /// </summary>
        private void CheckAuthorityAndAuditSaveAuthorization(int businessProcessId, List<cf_v_user_group_in_role> accountsInRole)
        {

            if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.Owner, businessProcessId))
            {
                if (FormsAuditingService.Current.AuditEventLoggerEnabled)
                {
                    var bpObj = _BusinessRepo.Find(businessProcessId);
                    if (bpObj != null)
                    {
                        // One Guid groups the add and change failure events so that both can be
                        // tied to the same save attempt.
                        Guid accessRightSaveEventGroup = Guid.NewGuid();

                        var oldAccounts = AuditBeforeBusinessProcessAccessRightsAddChange(businessProcessId);
                        // Only accounts whose RoleId maps to an audit role type are considered;
                        // the rest are ignored in both lists.
                        var accessRightRoleList = accountsInRole.Where(v => AuditRoleTypeHelper.GetAuditRoleType(v.RoleId).HasValue);
                        // New entries are submitted SIDs not present among the current accounts.
                        // For example, with current {A: role 1} and submitted {A: role 2, B: role
                        // 1}, B is new.
                        var newAccessRightList = accessRightRoleList.Where(
                            v => !oldAccounts.Exists(old => old.Sid == v.Sid)
                        ).Select(
                            v => new AuditAccessRightModel
                            {
                                Name = v.Name,
                                SID = v.Sid,
                                AccountType = v.IsGroup ? AuditAccountType.Group : AuditAccountType.User,
                                RoleType = AuditRoleTypeHelper.GetAuditRoleType(v.RoleId),
                            }
                            ).ToList();

                        // Changed entries are SIDs already present with a different RoleId; in the
                        // example above, A is changed. These models leave RoleType unset.
                        var changedList = accessRightRoleList.Where(
                            v => oldAccounts.Any(x => x.Sid == v.Sid && x.RoleId != v.RoleId)
                            ).ToList().Select(
                            v => new AuditAccessRightModel
                            {
                                Name = v.Name,
                                SID = v.Sid,
                                AccountType = v.IsGroup ? AuditAccountType.Group : AuditAccountType.User,
                            }
                            ).ToList();

                        // Each bulk failure event is written only when its list is non-empty, so a
                        // submission matching the current rights records nothing before the throw.
                        if (newAccessRightList.Count > 0)
                        {
                            AuditEventExtension.RecordFailure(FormsAuditEventFactory.BusinessProcessAccessRightsAddBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity,
                              businessProcessId,
                              bpObj.name,
                              newAccessRightList,
                              accessRightSaveEventGroup
                          ), FormsErrorCode.Unauthorized_NO_AUTHORITY);
                        }

                        if (changedList.Count > 0)
                        {
                            AuditEventExtension.RecordFailure(FormsAuditEventFactory.BusinessProcessAccessRightsChangeBulk(HttpContext.Request.UserAgent, HttpContext.User.Identity,
                                businessProcessId,
                                bpObj.name,
                                changedList,
                                accessRightSaveEventGroup
                            ), FormsErrorCode.Unauthorized_NO_AUTHORITY);
                        }

                    }
                }
                throw LFFormsExceptionFactory.Current.NoAuthorityError();
            }
        }

        #endregion
    }
}
