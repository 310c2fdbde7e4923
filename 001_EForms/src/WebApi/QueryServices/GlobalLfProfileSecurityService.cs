/*
 * Decides which global repository profiles the current user may see, use or copy, and maintains
 * the user and group access list for each profile. The visibility and check methods follow the
 * same order of rules: participants get nothing, tenant-wide Administrators get everything, and
 * everyone else gets profiles linked to the business process plus those granted directly or
 * through their groups. The current user and group ids come from the request's HttpContext and the
 * role service, so these methods need a live web request. The add and delete methods audit by
 * comparing the access list before and after the change. They then report any per-account failures
 * as a single combined error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Forms.Auditing.Event;
using Forms.Auditing.Service;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.SharedServices.QueryServices;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class GlobalLfProfileSecurityService : ApiSecurityService, IGlobalLfProfileSecurityService
    {
        /// <summary>
        /// Source of profile rows, their business-process links and their user and group grants,
        /// used by every query and check below.
        /// </summary>
        private IGlobalLfProfileRepository GlobalProfileRepository;
        public GlobalLfProfileSecurityService(IEntityContext appContext, IGlobalLfProfileRepository globalProfileRepository, ILfFormsRoles lfFormsRoles, ObnevioIdentity currentUser = null)
            : base(appContext, lfFormsRoles, currentUser)
        {
            GlobalProfileRepository = globalProfileRepository;
        }

        /// <summary>
        /// Returns an empty list for participants and every profile for tenant-wide Administrators.
        /// Other users get the profiles linked to bpId plus those granted to them or their groups.
        /// The Administrators check runs only when the user is not a participant.
        /// </summary>
        public List<LfProfileDC> GetGlobalProfiles(int bpId)
        {
            if (_lfFormsRoles.IsParticipant(_appContext))
            {
                return new List<LfProfileDC>();
            }
            else if (_lfFormsRoles.IsUserInRole(_appContext, FormsSystemRole.Administrators, TenantScope.All))
            {
                var profiles = GlobalProfileRepository.GetAll();
                return profiles.Select(ConvertToLfProfileDC).ToList();
            }

            var profilesByForm = GlobalProfileRepository.GetByBpId(bpId);
            var profilesByUser = GetGlobalProfilesByUser();
            // Union drops entries that appear in both sources according to the entity type's
            // equality, so a profile linked to the form and also granted to the user is listed
            // once when they compare equal.
            IEnumerable<global_lfrepo_profiles> union = profilesByForm.Union(profilesByUser);

            return union.Select(ConvertToLfProfileDC).ToList();
        }

        /// <summary>
        /// Builds the API view of a profile and marks it GLOBAL; only the fields listed here are
        /// carried over.
        /// </summary>
        private LfProfileDC ConvertToLfProfileDC(global_lfrepo_profiles profile)
        {
            return new LfProfileDC
            {
                ID = profile.profile_id,
                Name = profile.name,
                Server = profile.server,
                Repository = profile.repository,
                UserName = profile.username,
                Ssl = profile.ssl,
                Type = LfProfileType.GLOBAL,
            };
        }

        /// <summary>
        /// Collects the profiles granted to the current user directly and through any of their
        /// groups.
        /// </summary>
        private IEnumerable<global_lfrepo_profiles> GetGlobalProfilesByUser()
        {
            // The cast requires the request identity to be an ObnevioIdentity; any other identity
            // type throws InvalidCastException.
            var userId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            var profileByUser = GlobalProfileRepository.GetProfileByUser(userId);

            var userGroupIds = _lfFormsRoles.GetAllGroupIds(_appContext);
            var profilesByGroups = GlobalProfileRepository.GetProfileByGroups(userGroupIds);
            return profileByUser.Union(profilesByGroups);
        }

        /// <summary>
        /// Marks the GLOBAL repository profiles in a copied business process that the current user
        /// may use, so the copy keeps the same profile id. Profiles that fail the check keep their
        /// NewId and NewProfileType unchanged. A caller-supplied dictionary is filled in place with
        /// id to name, while the default one is local and is discarded.
        /// </summary>
        public void UpdateRepoProfilesForCopy(BusinessProcess bp, Dictionary<int, string> profilesAddedToAudit = null)
        {
            if (profilesAddedToAudit == null)
            {
                profilesAddedToAudit = new Dictionary<int, string>();
            }
            if (bp.Processes == null)
            {
                return;
            }
            // if it's an admin, they should be able to use any profiles
            var userGlobalProfileIds = _lfFormsRoles.IsUserInRole(_appContext, FormsSystemRole.Administrators, TenantScope.All)
                ? GlobalProfileRepository.GetAll().Select(p => p.profile_id).ToHashSet()
                : GetGlobalProfilesByUser().Select(p => p.profile_id).ToHashSet();
            // The allowed ids are built into a HashSet once, so each profile lookup inside the
            // nested loops is a constant-time Contains.
            foreach (var process in bp.Processes)
            {
                if (process.RepoProfiles == null)
                {
                    continue;
                }
                foreach (var profile in process.RepoProfiles)
                {
                    if (profile.ProfileType == LfProfileType.GLOBAL && userGlobalProfileIds.Contains(profile.Id))
                    {
                        // Reusing the same id maps the copied reference back to the existing
                        // global profile rather than to a new one.
                        profile.NewId = profile.Id;
                        profile.NewProfileType = LfProfileType.GLOBAL;
                        // The indexer overwrites rather than adds, so the same profile met in
                        // several processes is recorded once.
                        profilesAddedToAudit[profile.NewId] = profile.Name;
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Administrators get every profile with ProcessRights false. For other users, profiles
        /// granted to them get false, and profiles only linked to the form get true. For example, a
        /// form linked to {1,2} and a user granted {2,3} give 1 as true and 2 and 3 as false, when
        /// the shared entries compare equal.
        /// </summary>
        public List<RepoProfile> GetRepoProfilesForUpload(int? bpId)
        {
            // if it's an admin, they should be able to use any profiles
            if (_lfFormsRoles.IsUserInRole(_appContext, FormsSystemRole.Administrators, TenantScope.All))
            {
                var profiles = GlobalProfileRepository.GetAll();
                return profiles.Select(p => ConvertToRepoProfile(p, false)).ToList();
            }

            // With no bpId only the user's own grants are returned.
            var profilesByForm = bpId.HasValue ? GlobalProfileRepository.GetByBpId(bpId.Value) : new List<global_lfrepo_profiles>();
            var profilesByUser = GetGlobalProfilesByUser();
            return profilesByForm.Except(profilesByUser).Select(p => ConvertToRepoProfile(p, true)).Concat(
                profilesByUser.Select(p => ConvertToRepoProfile(p, false))).ToList();
        }

        private RepoProfile ConvertToRepoProfile(global_lfrepo_profiles profile, bool processRights)
        {
            return new RepoProfile
            {
                Id = profile.profile_id,
                Name = profile.name,
                Server = profile.server,
                Repository = profile.repository,
                Username = profile.username,
                Ssl = profile.ssl,
                ProfileType = LfProfileType.GLOBAL,
                ProcessRights = processRights,
            };
        }

        /// <summary>
        /// Returns true when the profile is linked to bpId, before any role check, so a participant
        /// still passes for a linked profile. A missing profile always fails.
        /// </summary>
        public bool CheckSecurity(int bpId, int profileId)
        {
            var profile = GlobalProfileRepository.Find(profileId);
            if (profile == null)
            {
                return false;
            }

            if (profile.cf_business_processes.Any(b => b.bp_id == bpId))
            {
                return true;
            }

            return CheckSecurityByUser(profileId);
        }

        /// <summary>
        /// Checks the rules in order: participant denied, Administrator allowed, direct user grant,
        /// then group grants. The first match decides the result.
        /// </summary>
        private bool CheckSecurityByUser(int profileId)
        {
            if (_lfFormsRoles.IsParticipant(_appContext))
            {
                return false;
            }
            else if (_lfFormsRoles.IsUserInRole(_appContext, FormsSystemRole.Administrators, TenantScope.All))
            {
                return true;
            }

            var userId = ((ObnevioIdentity)HttpContext.Current.User.Identity).UserId;
            if (GlobalProfileRepository.SecurityExists(profileId, userId, SecurityAccountType.User))
            {
                return true; // current user has security
            }

            var groups = _lfFormsRoles.GetAllGroupIds(_appContext);
            // Skips the group query when the user belongs to no groups.
            if (groups.Count() == 0)
            {
                return false;  // current user is not in any groups, nor has security for the GLP
            }
            return GlobalProfileRepository.GroupSecurityExists(profileId, groups);
        }

        /// <summary>
        /// Throws when the profile does not exist. Otherwise returns the user grants first and then
        /// the group grants, each sorted by display name with the account name as fallback.
        /// </summary>
        public GlobalLfProfileSecurityDCList GetAccounts(int profileId)
        {
            GlobalLfProfileSecurityDCList list = new GlobalLfProfileSecurityDCList();
            var db = _appContext.GetPersistenceContext();
            CheckfProfileExisted(profileId);

            list.AddRange(RetrieveUsers(db, profileId));
            list.AddRange(RetrieveGroups(db, profileId));

            return list;
        }

        /// <summary>
        /// Grants each listed account that does not already hold security of its type. Each add
        /// runs in its own collector, so one failure does not stop the rest. Null or empty input
        /// does nothing, records no audit and raises no error.
        /// </summary>
        public void AddAccounts(int profileId, GlobalLfProfileSecurityDCList accounts)
        {
            var db = _appContext.GetPersistenceContext();
            CheckfProfileExisted(profileId);

            var accountsBeforeAdd = new HashSet<GlobalLfProfileSecurityDC>();

            var listAuditIsEnabled = FormsAuditingService.Current.AuditEventLoggerEnabled;
            List<Exception> exceptionsOccurred = new List<Exception>();
            if (listAuditIsEnabled)
            {
                // The snapshot is taken only when auditing is on, because it is used only to find
                // the newly added accounts afterwards.
                accountsBeforeAdd = GetAccounts(profileId).ToHashSet();
            }

            if (accounts != null && accounts.Count > 0)
            {

                var needUpdateDb = false;

                foreach (var account in accounts)
                {
                    if (!GlobalProfileRepository.SecurityExists(profileId, account.Id, ConvertUserGroupType(account.IsGroup)))
                    {
                        if (!account.IsGroup)
                        {
                            CommonHelper.ExecuteTaskCollectingException(() =>
                           {
                               AddUserToGlobalLfProfileSecurity(db, account, profileId);
                               // The flag is set only after the add call returns without throwing,
                               // so a save is attempted only if at least one add got through.
                               needUpdateDb = true;
                           }, exceptionsOccurred);
                        }
                        else
                        {
                            CommonHelper.ExecuteTaskCollectingException(() =>
                           {
                               AddGroupToGlobalLfProfileSecurity(db, account, profileId);
                               needUpdateDb = true;
                           }, exceptionsOccurred);
                        }
                    }
                }

                if (needUpdateDb)
                {
                    // All successful adds are saved together in one SaveChanges, and a failure
                    // there is collected like the others.
                    CommonHelper.ExecuteTaskCollectingException(() => { db.SaveChanges(); }, exceptionsOccurred);
                }

                // Auditing runs before the combined error is thrown, so the accounts that were
                // added are still recorded.
                AuditRepositoryProfileAccessRightsAdd(profileId, accountsBeforeAdd);

                if (exceptionsOccurred.Count > 0)
                {
                    // Joins every collected message, one per line, into the partial-failure error.
                    string exceptionMessageCombined = String.Join(Environment.NewLine, exceptionsOccurred.Select(e => e.Message));
                    throw LFFormsExceptionFactory
                        .Current
                        .NewExceptionToLog(FormsErrorCode.RepositoryProfileAccessRightsAddPartialFailure, exceptionMessageCombined);
                }
            }
        }

        /// <summary>
        /// Removes each listed account's grant for the profile. Every removal saves on its own, so
        /// a later failure leaves earlier removals in place. A non-null empty list changes nothing,
        /// but the before and after snapshots are still taken when auditing is on.
        /// </summary>
        public void DeleteAccounts(int profileId, GlobalLfProfileSecurityDCList accounts)
        {
            var db = _appContext.GetPersistenceContext();
            CheckfProfileExisted(profileId);
            if (accounts != null)
            {
                var accountsBeforeRemove = new HashSet<GlobalLfProfileSecurityDC>();
                var listAuditIsEnabled = FormsAuditingService.Current.AuditEventLoggerEnabled;
                if (listAuditIsEnabled)
                {
                    accountsBeforeRemove = GetAccounts(profileId).ToHashSet();
                }
                List<Exception> exceptionsOccurred = new List<Exception>();
                foreach (var account in accounts)
                {
                    CommonHelper.ExecuteTaskCollectingException(() =>
                    {
                        DeleteUserGroupFromGlobalLfProfileSecurity(db, account, profileId);
                    }, exceptionsOccurred);
                }

                AuditRepositoryProfileAccessRightsRemove(profileId, accountsBeforeRemove);
                if (exceptionsOccurred.Count > 0)
                {
                    string exceptionMessageCombined = String.Join(Environment.NewLine, exceptionsOccurred.Select(e => e.Message));
                    throw LFFormsExceptionFactory
                        .Current
                        .NewExceptionToLog(FormsErrorCode.RepositoryProfileAccessRightsRemovePartialFailure, exceptionMessageCombined);
                }
            }
        }

        /// <summary>
        /// Throws a logged not-found error when the profile id is unknown. GetAccounts, AddAccounts
        /// and DeleteAccounts call it before touching any grant.
        /// </summary>
        private void CheckfProfileExisted(int profileId)
        {
            if (!GlobalProfileRepository.Exists(profileId))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.RepositoryProfileAccessRightsNotFound);
            }
        }

        /// <summary>
        /// Joins the profile's User-type grant rows to the users table. A null display name becomes
        /// empty so that the sort falls back to the username. An is_activated value of 1 means
        /// active.
        /// </summary>
        private IEnumerable<GlobalLfProfileSecurityDC> RetrieveUsers(IFormsEntities db, int profileID)
        {
            var users = db.global_lfrepo_profile_security.Where(s => s.profile_id == profileID && s.type == (int)SecurityAccountType.User).Join(
                    db.cf_users,
                    s => s.user_group_id,
                    u => u.user_id,
                    (s, u) => new GlobalLfProfileSecurityDC
                    {
                        Id = u.user_id,
                        Sid = u.sid,
                        Name = u.username,
                        RDName = u.displayname ?? string.Empty,
                        IsGroup = false,
                        IsActivated = u.is_activated == 1
                    }).OrderBy(u => string.IsNullOrEmpty(u.RDName) ? u.Name : u.RDName);
            // The query is deferred and runs when the caller enumerates it, so the db context must
            // still be usable then.
            return users;
        }

        /// <summary>
        /// Same join for Group-type grants. Group id -1 takes its display name from the
        /// STR_EVERYONE resource instead of friendly_name.
        /// </summary>
        private IEnumerable<GlobalLfProfileSecurityDC> RetrieveGroups(IFormsEntities db, int profileId)
        {
            var groups = db.global_lfrepo_profile_security.Where(s => s.profile_id == profileId && s.type == (int)SecurityAccountType.Group)
                .Join(db.cf_usergroups,
                    s => s.user_group_id,
                    g => g.group_id,
                    (s, g) => new GlobalLfProfileSecurityDC
                    {
                        Id = g.group_id,
                        Sid = g.sid,
                        Name = g.full_group_name,
                        RDName = g.group_id == -1 ? FormsResource.Properties.Resources.STR_EVERYONE : g.friendly_name,
                        IsGroup = true,
                        IsActivated = g.is_activated == 1
                    }).OrderBy(u => string.IsNullOrEmpty(u.RDName) ? u.Name : u.RDName);
            return groups;
        }

        private SecurityAccountType ConvertUserGroupType(bool isGroup)
        {
            return isGroup ? SecurityAccountType.Group : SecurityAccountType.User;
        }

        /// <summary>
        /// Stores the display name with the grant, falling back to the account name when RDName is
        /// null or empty.
        /// </summary>
        private void AddUserToGlobalLfProfileSecurity(IFormsEntities db, GlobalLfProfileSecurityDC user, int profileId)
        {
            var rdname = string.IsNullOrEmpty(user.RDName) ? user.Name : user.RDName;
            GlobalProfileRepository.AddUserSecurity(user.Id, profileId, rdname);
        }

        private void AddGroupToGlobalLfProfileSecurity(IFormsEntities db, GlobalLfProfileSecurityDC group, int profileId)
        {
            var rdname = string.IsNullOrEmpty(group.RDName) ? group.Name : group.RDName;
            GlobalProfileRepository.AddGroupSecurity(group.Id, profileId, rdname);
        }

        /// <summary>
        /// Loads every grant row matching the profile, account id and user or group type, and
        /// removes them all. It saves only when something matched, so deleting an account without a
        /// grant is a no-op.
        /// </summary>
        private void DeleteUserGroupFromGlobalLfProfileSecurity(IFormsEntities db, GlobalLfProfileSecurityDC account, int profileId)
        {
            var userGroupType = ConvertUserGroupType(account.IsGroup);

            var secuList = db.global_lfrepo_profile_security.Where(s => s.profile_id == profileId && s.user_group_id == account.Id && s.type == (int)userGroupType).ToList();
            if (secuList.Count > 0)
            {
                foreach (var secu in secuList)
                {
                    db.global_lfrepo_profile_security.Remove(secu);
                }
                db.SaveChanges();
            }
        }
        /// <summary>
        /// The accounts to audit are those in the after-snapshot but not in the before-snapshot,
        /// compared using the DC type's equality. When auditing is off, nothing is queried.
        /// </summary>
        private void AuditRepositoryProfileAccessRightsAdd(int profileId, HashSet<GlobalLfProfileSecurityDC> accountsBeforeAdd)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }

            var accountsAfterAdd = GetAccounts(profileId).ToHashSet();
            var accountsAdded = accountsAfterAdd.Except(accountsBeforeAdd);

            var profile = GlobalProfileRepository.Find(profileId);
            if (profile == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RepositoryProfileAccessRightsNotFound);
            }
            string profileName = profile.name;
            // One id is shared by every event from this call, so the events from a single request
            // can be linked.
            Guid processInstanceId = Guid.NewGuid();

            foreach (var account in accountsAdded)
            {
                FormsAuditEventFactory.RepositoryProfileAccessRightsAdd(HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity, profileId, profileName, account.Name, account.Sid, account.IsGroup, processInstanceId).Record();
            }
        }
        /// <summary>
        /// Mirrors the add audit: accounts that were present before but are missing afterwards are
        /// recorded as removed, all sharing one new id.
        /// </summary>
        private void AuditRepositoryProfileAccessRightsRemove(int profileId, HashSet<GlobalLfProfileSecurityDC> accountsBeforeRemove)
        {
            if (!FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var accountsAfterRemove = GetAccounts(profileId).ToHashSet();
            var accountsDeleted = accountsBeforeRemove.Except(accountsAfterRemove);

            var profile = GlobalProfileRepository.Find(profileId);
            if (profile == null)
            {
                // A profile deleted between the change and this lookup raises a not-found error,
                // which is not a logged one.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.RepositoryProfileAccessRightsNotFound);
            }
            string profileName = profile.name;
            Guid processInstanceId = Guid.NewGuid();

            foreach (var account in accountsDeleted)
            {
                FormsAuditEventFactory.RepositoryProfileAccessRightsRemove(HttpContext.Current.Request.UserAgent,
                    HttpContext.Current.User.Identity, profileId, profileName, account.Name, account.Sid, account.IsGroup, processInstanceId).Record();
            }
        }
    }
}
