/*
 * Records audit events for changes to a business process's access rights, using paired before and
 * after helpers: a "before" method takes a snapshot, the caller applies its change, and the
 * matching "after" method compares the snapshot with the new state and records events. Every
 * helper first checks FormsAuditingService.Current.AuditEventLoggerEnabled; when it is off, the
 * before methods return null and the after methods return without recording. Repository-profile
 * additions are audited per profile, with successes and failures recorded separately. Small nested
 * types used elsewhere in the controller are declared at the end.
 */
using E_Forms.Models;
using E_Forms.Models.ViewModels;
using Forms.Auditing.Service;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices;
using QuaraZo.SharedServices.DataContracts;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IO;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Management;
using System.Web.Mvc;
using System.Web.UI.WebControls;
using Forms.Auditing.Model;
using Forms.Auditing.Event;
#nullable disable
namespace E_Forms.Controllers;

public partial class BusinessProcessController : _MasterController
{
    /// <summary>
    /// Snapshots the process's accounts before an add or change and returns null when audit logging
    /// is off, so the result should only be passed to the after method while the same flag is on.
    /// </summary>
    private List<cf_v_user_group_in_role> AuditBeforeBusinessProcessAccessRightsAddChange(
      int businessProcessId)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            return (List<cf_v_user_group_in_role>) null;
        AuthorizationViewModel authorizationViewModel = new AuthorizationViewModel(businessProcessId);
        // Fills AccountsInRole, so it has to run before that list is read below.
        authorizationViewModel.GetAuthorizedUsersAndGroupsByBPId();
        return Enumerable.ToList<cf_v_user_group_in_role>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) authorizationViewModel.AccountsInRole, (Func<cf_v_user_group_in_role, bool>) (v =>
        {
            int role_id = v.RoleId;
            // Keeps only accounts whose RoleId maps to an audit role type; accounts in unmapped
            // roles are left out of both snapshots and never appear in the events.
            return AuditRoleTypeHelper.GetAuditRoleType(new int?(role_id)).HasValue;
        })));
    }

    /// <summary>
    /// Compares the new account list with oldAccounts by SID and records two bulk events, one for
    /// added accounts and one for role changes. Accounts present only in oldAccounts produce no
    /// entry in either event.
    /// </summary>
    private void AuditAfterBusinessProcessAccessRightsAddChange(
      int businessProcessId,
      AuthorizationViewModel authorizationViewModel,
      List<cf_v_user_group_in_role> oldAccounts)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            return;
        // One action id is shared by the add event and the change event so both can be tied to the
        // same operation.
        Guid id = Guid.NewGuid();
        // The process is read here only for its id and name in the events; the result is used
        // without a null check.
        cf_business_processes cfBusinessProcesses = _BusinessRepo.Find((object) businessProcessId);
        // Uses the same role filter as the before snapshot, so both lists are compared on equal
        // terms.
        List<cf_v_user_group_in_role> list = Enumerable.ToList<cf_v_user_group_in_role>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) authorizationViewModel.AccountsInRole, (Func<cf_v_user_group_in_role, bool>) (v =>
        {
            int role_id = v.RoleId;
            return AuditRoleTypeHelper.GetAuditRoleType(new int?(role_id)).HasValue;
        })));
        // An account counts as added when no old entry has its SID. For example, with old {A: role
        // 1} and new {A: role 2, B: role 1}, only B is added, and A is reported as changed below.
        // IsGroup maps to account type 1, otherwise 0.
        List<Forms.Auditing.Model.AuditAccessRightModel> accessRights = Enumerable.ToList<Forms.Auditing.Model.AuditAccessRightModel>(Enumerable.Select<cf_v_user_group_in_role, Forms.Auditing.Model.AuditAccessRightModel>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) list, (Func<cf_v_user_group_in_role, bool>) (v => !Enumerable.Any<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) oldAccounts, (Func<cf_v_user_group_in_role, bool>) (x => x.Sid == v.Sid)))), (Func<cf_v_user_group_in_role, Forms.Auditing.Model.AuditAccessRightModel>) (v => new Forms.Auditing.Model.AuditAccessRightModel()
        {
          Name = v.Name,
          SID = v.Sid,
          AccountType = v.IsGroup ? ((Forms.Auditing.Model.AuditAccountType) 1) : ((Forms.Auditing.Model.AuditAccountType) 0),
          RoleType = ((AuditRoleType?) AuditRoleTypeHelper.GetAuditRoleType(new int?(v.RoleId)))
        })));
        // The add event is recorded even when accessRights is empty.
        AuditEventExtension.Record<Obnevio.AuditTrail.Models.V1.Forms.BusinessProcessAccessRightsAdd>(FormsAuditEventFactory.BusinessProcessAccessRightsAddBulk(this.HttpContext.Request.UserAgent, (IIdentity) (ObnevioIdentity) this.HttpContext.User.Identity, new int?(cfBusinessProcesses.bp_id), cfBusinessProcesses.name, accessRights, new Guid?(id)));
        // An account counts as changed when some old entry has the same SID but a different
        // RoleId. ChangedRole pairs the role of the first old entry with that SID against the new
        // role, so in the example above, A becomes role 1 to role 2.
        List<Forms.Auditing.Model.AuditAccessRightModel> changedAccounts = Enumerable.ToList<Forms.Auditing.Model.AuditAccessRightModel>(Enumerable.Select<cf_v_user_group_in_role, Forms.Auditing.Model.AuditAccessRightModel>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) list, (Func<cf_v_user_group_in_role, bool>) (v => Enumerable.Count<cf_v_user_group_in_role>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) oldAccounts, (Func<cf_v_user_group_in_role, bool>) (x => x.Sid == v.Sid && x.RoleId != v.RoleId))) > 0)), (Func<cf_v_user_group_in_role, Forms.Auditing.Model.AuditAccessRightModel>) (v => new Forms.Auditing.Model.AuditAccessRightModel()
        {
          Name = v.Name,
          SID = v.Sid,
          AccountType = v.IsGroup ? ((Forms.Auditing.Model.AuditAccountType) 1) : ((Forms.Auditing.Model.AuditAccountType) 0),
          ChangedRole = (AuditRoleTypeHelper.GetAuditRoleType(new int?(Enumerable.FirstOrDefault<int>(Enumerable.Select<cf_v_user_group_in_role, int>(Enumerable.Where<cf_v_user_group_in_role>((IEnumerable<cf_v_user_group_in_role>) oldAccounts, (Func<cf_v_user_group_in_role, bool>) (x => x.Sid == v.Sid)), (Func<cf_v_user_group_in_role, int>) (x => x.RoleId))))), (AuditRoleType?) AuditRoleTypeHelper.GetAuditRoleType(new int?(v.RoleId)))
        })));
        AuditEventExtension.Record<Obnevio.AuditTrail.Models.V1.Forms.BusinessProcessAccessRightsChange>(FormsAuditEventFactory.BusinessProcessAccessRightsChangeBulk(this.HttpContext.Request.UserAgent, (IIdentity) (ObnevioIdentity) this.HttpContext.User.Identity, new int?(cfBusinessProcesses.bp_id), cfBusinessProcesses.name, changedAccounts, id));
    }

    /// <summary>
    /// Snapshots the starting-form access setting. IsTriggerPublic true maps to access type 0 and
    /// false to 1. When logging is off, both tuple members are null.
    /// </summary>
    private (cf_business_processes bp, Forms.Auditing.Model.AuditProcessAccessRightModel oldProcessAccessModel) AuditBeforeBusinessProcessAccessRightsSettingsChangeStartingForm(
      int bpid)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            return ((cf_business_processes) null, (Forms.Auditing.Model.AuditProcessAccessRightModel) null);
        cf_business_processes cfBusinessProcesses = _BusinessRepo.Find((object) bpid);
        return (cfBusinessProcesses, new Forms.Auditing.Model.AuditProcessAccessRightModel()
        {
          StartingFormAccessType = cfBusinessProcesses.IsTriggerPublic ? ((Forms.Auditing.Model.AuditStartingFormAccessType) 0) : ((Forms.Auditing.Model.AuditStartingFormAccessType) 1)
        });
    }

    /// <summary>
    /// The new value is read from the same bp object returned by the before method, so the caller's
    /// change must be applied to that instance before this call, or old and new will match.
    /// </summary>
    private void AuditAfterBusinessProcessAccessRightsSettingsChangeStartingForm(
      cf_business_processes bp,
      Forms.Auditing.Model.AuditProcessAccessRightModel oldProcessAccessModel)
    {
        // The null checks cover the case where the before method ran with logging off and returned
        // nulls.
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled || bp == null || oldProcessAccessModel == null)
            return;
        Forms.Auditing.Model.AuditProcessAccessRightModel processAccessRightModel = new Forms.Auditing.Model.AuditProcessAccessRightModel()
        {
          StartingFormAccessType = bp.IsTriggerPublic ? ((Forms.Auditing.Model.AuditStartingFormAccessType) 0) : ((Forms.Auditing.Model.AuditStartingFormAccessType) 1)
        };
        AuditEventExtension.Record<Obnevio.AuditTrail.Models.V1.Forms.BusinessProcessAccessRightsSettingsChange>(FormsAuditEventFactory.BusinessProcessAccessRightsSettingsChange(this.HttpContext.Request.UserAgent, (IIdentity) this.HttpContext.User.Identity, new int?(bp.bp_id), bp.name, oldProcessAccessModel, processAccessRightModel));
    }

    /// <summary>
    /// Snapshots the history-visibility setting. Here true maps to 1 and false to 0, the reverse of
    /// the starting-form mapping.
    /// </summary>
    private (cf_business_processes bp, Forms.Auditing.Model.AuditProcessAccessRightModel oldProcessAccessModel) AuditBeforeBusinessProcessAccessRightsSettingsChangeUserTask(
      int bpid)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            return ((cf_business_processes) null, (Forms.Auditing.Model.AuditProcessAccessRightModel) null);
        cf_business_processes cfBusinessProcesses = _BusinessRepo.Find((object) bpid);
        return (cfBusinessProcesses, new Forms.Auditing.Model.AuditProcessAccessRightModel()
        {
          HideActionHistoryViewingUserTask = cfBusinessProcesses.hide_history_from_participant ? ((Forms.Auditing.Model.AuditHideActionHistoryViewingUserTask) 1) : ((Forms.Auditing.Model.AuditHideActionHistoryViewingUserTask) 0)
        });
    }

    /// <summary>
    /// Builds the new model from the same bp instance as the before snapshot, under the same rule:
    /// the change must already be applied to it.
    /// </summary>
    private void AuditAfterBusinessProcessAccessRightsSettingsChangeUserTask(
      cf_business_processes bp,
      Forms.Auditing.Model.AuditProcessAccessRightModel oldProcessAccessModel)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled || bp == null || oldProcessAccessModel == null)
            return;
        Forms.Auditing.Model.AuditProcessAccessRightModel processAccessRightModel = new Forms.Auditing.Model.AuditProcessAccessRightModel()
        {
          HideActionHistoryViewingUserTask = bp.hide_history_from_participant ? ((Forms.Auditing.Model.AuditHideActionHistoryViewingUserTask) 1) : ((Forms.Auditing.Model.AuditHideActionHistoryViewingUserTask) 0)
        };
        AuditEventExtension.Record<Obnevio.AuditTrail.Models.V1.Forms.BusinessProcessAccessRightsSettingsChange>(FormsAuditEventFactory.BusinessProcessAccessRightsSettingsChange(this.HttpContext.Request.UserAgent, (IIdentity) this.HttpContext.User.Identity, new int?(bp.bp_id), bp.name, oldProcessAccessModel, processAccessRightModel));
    }

    /// <summary>
    /// Records one event per repository profile. Each event's added-process map holds only this
    /// process, keyed by bp_id, and its removed map is empty. The optional actionId lets these
    /// events share an id with a related operation.
    /// </summary>
    private void AuditGlobalRepoProcessesAdd(
      cf_business_processes bp,
      List<global_lfrepo_profiles> profilesAddSuccess,
      List<global_lfrepo_profiles> profilesAddFailure,
      Guid? actionId = null)
    {
        if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            return;
        // Enumerable.Any throws ArgumentNullException on a null list, so both profile lists must
        // be non-null when logging is on.
        if (Enumerable.Any<global_lfrepo_profiles>((IEnumerable<global_lfrepo_profiles>) profilesAddSuccess))
        {
            foreach (global_lfrepo_profiles profileAdded in profilesAddSuccess)
                AuditEventExtension.Record<Obnevio.AuditTrail.Models.V1.Forms.RepositoryProfileProcessesAddOrRemove>(FormsAuditEventFactory.RepositoryProfileProcessesAddOrRemove(this.HttpContext.Request.UserAgent, (IIdentity) this.HttpContext.User.Identity, profileAdded.profile_id, profileAdded.name, (Dictionary<int, string>) new Dictionary<int, string>()
                {
                  {
                    bp.bp_id,
                    bp.name
                  }
                }, new Dictionary<int, string>(), actionId));
        }
        if (!Enumerable.Any<global_lfrepo_profiles>((IEnumerable<global_lfrepo_profiles>) profilesAddFailure))
            return;
        // Failures go through RecordFailure with a fixed error code instead of Record, so a failed
        // profile yields a failure event and not a success.
        foreach (global_lfrepo_profiles profileAdded in profilesAddFailure)
            AuditEventExtension.RecordFailure<Obnevio.AuditTrail.Models.V1.Forms.RepositoryProfileProcessesAddOrRemove>(FormsAuditEventFactory.RepositoryProfileProcessesAddOrRemove(this.HttpContext.Request.UserAgent, (IIdentity) this.HttpContext.User.Identity, profileAdded.profile_id, profileAdded.name, (Dictionary<int, string>) new Dictionary<int, string>()
            {
              {
                bp.bp_id,
                bp.name
              }
            }, (Dictionary<int, string>) new Dictionary<int, string>(), actionId), FormsErrorCode.FailedToAddProcessReferencesToAnyRepositoryProfiles);
    }

    /// <summary>
    /// Plain property holder linking a form to a step, with its URL and display name.
    /// </summary>
    public class ProcessForms
    {
        public int FormId { get; set; }

        public int StepId { get; set; }

        public string FormURL { get; set; }

        public string FormName { get; set; }
    }

    /// <summary>
    /// Mutable struct holding per-task button maps and a direct-approval flag. Copying it copies
    /// the dictionary references, so copies share and modify the same dictionaries.
    /// </summary>
    public struct StoredTaskData
    {
        private Dictionary<string, string> customButtons;
        private Dictionary<string, string> standardButtons;
        public bool AllowDirectApproval;

        public Dictionary<string, string> CustomButtons
        {
            readonly get
            {
                return this.customButtons;
            }
            set
            {
                this.customButtons = value;
            }
        }

        public Dictionary<string, string> StandardButtons
        {
            readonly get
            {
                return this.standardButtons;
            }
            set
            {
                this.standardButtons = value;
            }
        }
    }

    /// <summary>
    /// Values have no explicit numbers, so they are 0, 1 and 2 in declaration order, and reordering
    /// them changes any stored or compared numeric value.
    /// </summary>
    private enum SuggestUserType
    {
        TenantUser,
        TenantUserAndGroup,
        TenantLfUserAndLfGroup,
    }
}
