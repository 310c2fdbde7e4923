/*
 * Exposes administration of global repository profiles over Web API: listing and reading profiles,
 * creating or updating and deleting them, paging through the processes that use a profile,
 * detaching processes, and listing, granting or revoking account access. Every action first checks
 * that the caller holds the SystemAdmin role through _WebApiContext, so InitializeWebApiContext
 * must run before any action. On a failed check, the five mutating actions write a failure audit
 * event and then throw InsufficientPrivilege; the read actions throw without auditing. The audit
 * helpers do nothing when the audit event logger is off or the target profile no longer exists.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using QuaraZo.Api.DataContract.Repository;
using E_Forms.WebApi.Version1.QueryServices;
using System.Web;
using QuaraZo.CommonUtils;
using System;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.CommonUtils.Exceptions;
using Forms.Auditing.Service;
using Forms.Auditing.Model;
using Forms.Auditing.Event;

namespace E_Forms.WebApi.Version1.Controllers.Repository
{
    public class GlobalLfProfileController : MainController
    {
        /// <summary>
        /// Kept so InitializeWebApiContext can wrap it in a per-request WebApiContext; the actions
        /// themselves read the context back through _WebApiContext.AppContext.
        /// </summary>
        private IEntityContext AppContext;
        /// <summary>
        /// Does the profile storage work and also supplies the stored profile details and process
        /// names that the audit helpers log.
        /// </summary>
        private IGlobalLfProfileService GlobalLfProfileService;
        /// <summary>
        /// Handles account access lists per profile; the controller passes the caller's lists
        /// through unchanged.
        /// </summary>
        private IGlobalLfProfileSecurityService GlobalLfProfileSecurityService;

        public GlobalLfProfileController(IEntityContext appContext, IGlobalLfProfileService globalLfProfileService, IGlobalLfProfileSecurityService globalLfProfileSecurityService)
        {
            AppContext = appContext;
            GlobalLfProfileService = globalLfProfileService;
            GlobalLfProfileSecurityService = globalLfProfileSecurityService;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        [NonAction]
        public override void InitializeWebApiContext(string authkey)
        {
            // Builds the request context that CheckSystemAdminAuthority and GetSIDForUserOrGroup
            // read; GetCurrentLogonUser is told whether an auth key came with the request.
            _WebApiContext = new WebApiContext(AppContext)
            {
                CurrentLogonUserStub = GetCurrentLogonUser(authkey != null),
                UrlHelper = Url,
                Authkey = authkey
            };
        }

        /// <summary>
        /// Both Get overloads share this action name, so the route picks between them by whether an
        /// id is present.
        /// </summary>
        [ActionName("DefaultWebApiAction")]
        public GlobalLfProfileDCListResponse Get()
        {
            if (!CheckSystemAdminAuthority())
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);

            // The full list is returned in one response, so TotalCount is simply its size; there
            // is no paging here.
            GlobalLfProfileDCList repositoryList = GlobalLfProfileService.GetAll();
            return new GlobalLfProfileDCListResponse
            {
                RepositoryList = repositoryList,
                TotalCount = repositoryList.Count
            };
        }

        [ActionName("DefaultWebApiAction")]
        public GlobalLfProfileDC Get(int id)
        {
            if (!CheckSystemAdminAuthority())
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);

            return GlobalLfProfileService.Get(id);
        }

        [HttpPost]
        [ActionName("DefaultWebApiAction")]
        public GlobalLfProfileDC Post([FromBody] GlobalLfProfileDC profileDC)
        {
            if (!CheckSystemAdminAuthority())
            {
                // The audit is written before the throw, because the throw ends the request and
                // nothing would be recorded after it.
                AuditRepoProfileCreateOrChangeFailure(profileDC, FormsErrorCode.InsufficientPrivilege);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            return GlobalLfProfileService.CreateOrUpdateProfile(profileDC);
        }

        [HttpPost]
        [ActionName("PostDelete")]
        public void PostDelete(int id)
        {
            if (!CheckSystemAdminAuthority())
            {
                // The audit looks the profile up by id, so a delete of an unknown id fails with no
                // audit entry.
                AuditRepoProfileDeleteFailure(id, FormsErrorCode.InsufficientPrivilege);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            GlobalLfProfileService.DeleteProfile(id);
        }

        [ActionName("Processes")]
        public GlobalLfProfileProcessDataDC GetProcesses(int id, int limit = 20, int offset = 0, string sort = "name_asc", string filter = "")
        {
            if (!CheckSystemAdminAuthority())
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);

            // Clamps paging input before it reaches the query: limit 250 becomes 100, limit -5
            // becomes -1, limit 0 stays 0, and offset -3 becomes 0.
            if (limit < 0)
            {
                limit = -1;
            }
            else if (limit > 100)
            {
                limit = 100;
            }
            if (offset < 0)
            {
                offset = 0;
            }

            // A new BusinessProcessServices is created on each call and given the request's
            // AppContext rather than the injected one.
            BusinessProcessServices bpSvc = new BusinessProcessServices();
            return bpSvc.GetProcesesByGlobalProfile(_WebApiContext.AppContext, id, limit, offset, sort, filter);
        }

        [ActionName("RemoveProcesses"), HttpPost]
        public void RemoveProcesses(int id, List<int> bpIds)
        {
            if (!CheckSystemAdminAuthority())
            {
                // The ids are turned into a set for the audit, so repeated ids are logged once;
                // the service call below still receives the original list.
                AuditRepoProcessRemoveFailure(id, bpIds.ToHashSet(), FormsErrorCode.InsufficientPrivilege);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            GlobalLfProfileService.RemoveProcesses(id, bpIds);
        }

        [ActionName("Users"), HttpGet]
        public GlobalLfProfileSecurityDCList GetAccounts(int id)
        {
            if (!CheckSystemAdminAuthority())
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);

            return GlobalLfProfileSecurityService.GetAccounts(id);
        }

        [ActionName("Users"), HttpPost]
        public void AddAccounts(int id, GlobalLfProfileSecurityDCList accounts)
        {
            if (!CheckSystemAdminAuthority())
            {
                // The audit helper writes a Sid into each entry of accounts, so the list passed
                // here is changed in place.
                AuditRepositoryProfileAccessRightsAddFailure(id, accounts, FormsErrorCode.InsufficientPrivilege);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            GlobalLfProfileSecurityService.AddAccounts(id, accounts);
        }

        [ActionName("DeleteUsers"), HttpPost]
        public void DeleteAccounts(int id, GlobalLfProfileSecurityDCList accounts)
        {
            if (!CheckSystemAdminAuthority())
            {
                AuditRepositoryProfileAccessRightsRemoveFailure(id, accounts, FormsErrorCode.InsufficientPrivilege);
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }

            GlobalLfProfileSecurityService.DeleteAccounts(id, accounts);
        }

        private bool CheckSystemAdminAuthority()
        {
            // Depends on _WebApiContext having been set by InitializeWebApiContext for this
            // request.
            return LfFormsRoles.Current.IsUserInRole(_WebApiContext.AppContext, FormsSystemRole.SystemAdmin);
        }

        #region Audit Methods

        private void AuditRepoProfileCreateOrChangeFailure(GlobalLfProfileDC profileDC, FormsErrorCode errorCode)
        {
            // Returns before any database lookup when auditing is off, so a failed check costs no
            // extra queries.
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;
            // A ProfileId of 0 marks a profile that is not yet stored, so a create event is built
            // from the submitted values alone.
            if (profileDC.ProfileId == 0)
            {
                AuditRepoProfileModel after = new AuditRepoProfileModel(profileDC.ProfileId, profileDC.Name, profileDC.Server, profileDC.Repository, profileDC.UserName, profileDC.Ssl);
                FormsAuditEventFactory.RepositoryProfileCreate(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, after, false).RecordFailure(errorCode);
            }
            else
            {
                // For an existing profile, the stored copy is loaded; if it has been removed,
                // nothing is logged.
                GlobalLfProfileDC profileBefore = GlobalLfProfileService.Get(profileDC.ProfileId);
                if (profileBefore == null)
                    return;
                AuditRepoProfileModel auditBefore = new AuditRepoProfileModel(profileBefore.ProfileId, profileBefore.Name, profileBefore.Server, profileBefore.Repository, profileBefore.UserName, profileBefore.Ssl);
                // The change event is built only from the stored profile; the submitted values are
                // not part of it.
                FormsAuditEventFactory.RepositoryProfileChange(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, auditBefore, auditBefore).RecordFailure(errorCode);
            }
        }

        private void AuditRepoProfileDeleteFailure(int id, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;
            GlobalLfProfileDC profileBefore = GlobalLfProfileService.Get(id);
            if (profileBefore == null)
                return;
            // The stored id and name are logged rather than the raw request id, which is known to
            // match at this point.
            FormsAuditEventFactory.RepositoryProfileDelete(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, profileBefore.ProfileId, profileBefore.Name).RecordFailure(errorCode);
        }

        private void AuditRepositoryProfileAccessRightsAddFailure(int profileId, GlobalLfProfileSecurityDCList accounts, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;
            // Sids are filled in before the profile lookup, so the accounts are changed even if
            // the audit is then skipped.
            GetSIDForUserOrGroup(accounts);
            GlobalLfProfileDC profileBefore = GlobalLfProfileService.Get(profileId);
            if (profileBefore == null)
                return;
            string profileName = profileBefore.Name;

            // Group all audits into one transaction so we can see everything changed by this event together.
            Guid transactionId = Guid.NewGuid();
            foreach (var account in accounts)
                FormsAuditEventFactory.RepositoryProfileAccessRightsAdd(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, profileId, profileName, account.Name, account.Sid, account.IsGroup, transactionId).RecordFailure(errorCode);
        }

        private void AuditRepositoryProfileAccessRightsRemoveFailure(int profileId, GlobalLfProfileSecurityDCList accounts, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;
            GetSIDForUserOrGroup(accounts);
            GlobalLfProfileDC profileBefore = GlobalLfProfileService.Get(profileId);
            if (profileBefore == null)
                return;
            string profileName = profileBefore.Name;

            // Group all audits into one transaction so we can see everything changed by this event together.
            Guid transactionId = Guid.NewGuid();
            // One failure event is written for each account, carrying the Sid looked up above,
            // which is null for an inactive or unknown account.
            foreach (var account in accounts)
                FormsAuditEventFactory.RepositoryProfileAccessRightsRemove(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, profileId, profileName, account.Name, account.Sid, account.IsGroup, transactionId).RecordFailure(errorCode);
        }

        private void AuditRepoProcessRemoveFailure(int profileId, HashSet<int> bpIds, FormsErrorCode errorCode)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
                return;
            GlobalLfProfileDC profileBefore = GlobalLfProfileService.Get(profileId);
            if (profileBefore == null)
                return;
            // This is a removal only, so the "added" side of the event is an empty dictionary.
            Dictionary<int, string> profileBefore_BP_Dictionary = new Dictionary<int, string>();
            // Maps the given process ids to names for this profile; if none of the ids match, no
            // event is written.
            Dictionary<int, string> removeDictionary = GlobalLfProfileService.GetUsingBpData(profileId, bpIds);
            if (removeDictionary.Any())
                FormsAuditEventFactory.RepositoryProfileProcessesAddOrRemove(HttpContext.Current.Request.UserAgent, HttpContext.Current.User.Identity, profileBefore.ProfileId, profileBefore.Name, profileBefore_BP_Dictionary, removeDictionary).RecordFailure(errorCode);
        }

        private void GetSIDForUserOrGroup(GlobalLfProfileSecurityDCList accounts)
        {
            // One persistence context is fetched and reused for every account lookup in the loop.
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            foreach (GlobalLfProfileSecurityDC account in accounts)
            {
                // The IsGroup flag decides which table the account Id is looked up in; user and
                // group ids are never mixed.
                if (!account.IsGroup)
                {
                    account.Sid = GetSIDForUser(db, account.Id);
                }
                else
                {
                    account.Sid = GetSIDForGroup(db, account.Id);
                }
            }
        }

        private string GetSIDForUser(IFormsEntities db, int userId)
        {
            // Only activated users match, so a deactivated or unknown user id yields a null Sid
            // rather than an error.
            cf_users user = db.cf_users.FirstOrDefault(u => u.user_id == userId && u.is_activated == 1);
            if (user == null)
                return null;
            return user.sid;
        }

        private string GetSIDForGroup(IFormsEntities db, int groupId)
        {
            // Only activated groups match, so a deactivated or unknown group id yields a null Sid.
            cf_usergroups group = db.cf_usergroups.FirstOrDefault(g => g.group_id == groupId && g.is_activated == 1);
            if (group == null)
                return null;
            return group.sid;
        }

        #endregion Audit Methods

    }
}
