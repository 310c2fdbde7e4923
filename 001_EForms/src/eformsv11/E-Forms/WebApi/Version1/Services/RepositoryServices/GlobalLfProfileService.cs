/*
 * Manages shared repository connection profiles. It lists and fetches them as data contracts,
 * creates or updates them only after a test session succeeds, deletes them when no live step
 * refers to them, and detaches business processes from them. Create and update both enter through
 * CreateOrUpdateProfile, which checks the name, loads every profile once for the duplicate checks,
 * then branches on ProfileId. Passwords are stored encrypted, and the raw value is used only to
 * open the test session. Each write is committed through the shared entity context and paired with
 * audit events that are recorded only when the audit logger is enabled.
 */
using E_Forms.Infrastructure;
using Forms.Auditing.Event;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Updates change the loaded entity in place and then call AppContext.Commit, so that context
    /// is the one expected to persist changes made to entities from GlobalProfileRepository.
    /// </summary>
    public class GlobalLfProfileService : IGlobalLfProfileService
    {
        private IEntityContext AppContext;
        private IBusinessProcessRepository BusinessProcessRepository;
        private IGlobalLfProfileRepository GlobalProfileRepository;

        public GlobalLfProfileService(IEntityContext appContext, IBusinessProcessRepository businessProcessRepository, IGlobalLfProfileRepository globalProfileRepository)
        {
            this.AppContext = appContext;
            this.BusinessProcessRepository = businessProcessRepository;
            this.GlobalProfileRepository = globalProfileRepository;
        }

        /// <summary>
        /// Each profile goes through ConvertToProfileDataContract, so every entry also reads that
        /// profile's business process collection to compute BpCount.
        /// </summary>
        public GlobalLfProfileDCList GetAll()
        {
            GlobalLfProfileDCList profileDCList = new GlobalLfProfileDCList();
            foreach (global_lfrepo_profiles profile in GlobalProfileRepository.GetAll())
            {
                profileDCList.Add(ConvertToProfileDataContract(profile));
            }
            return profileDCList;
        }

        /// <summary>
        /// A missing id raises GLOBAL_PROFILE_NOT_FOUND instead of returning null.
        /// </summary>
        public GlobalLfProfileDC Get(int id)
        {
            var profile = GlobalProfileRepository.Find(id);
            if (profile == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_NOT_FOUND);
            }
            return ConvertToProfileDataContract(profile);
        }

        public Dictionary<int, string> GetUsingBpData(int id, HashSet<int> bpIds)
        {
            var profile = GlobalProfileRepository.Find(id);
            // Keeps only processes that are both attached to this profile and listed in bpIds. For
            // example, bpIds {3, 7} on a profile holding processes 3 and 5 yields just {3: name of
            // 3}; id 7 is dropped.
            var allUsedBps = profile.cf_business_processes.Where(bp => bpIds.Contains(bp.bp_id));
            Dictionary<int, string> bpDict = allUsedBps.ToDictionary(bp => bp.bp_id, bp => bp.name);
            return bpDict;
        }

        /// <summary>
        /// The password is never copied into the contract, so data sent out carries no password.
        /// BpCount counts only processes with is_deleted == 0, so three attached processes with one
        /// flagged as deleted give 2.
        /// </summary>
        public GlobalLfProfileDC ConvertToProfileDataContract(global_lfrepo_profiles profile)
        {
            return new GlobalLfProfileDC
            {
                ProfileId = profile.profile_id,
                Name = profile.name,
                Server = profile.server,
                Repository = profile.repository,
                UserName = profile.username,
                Ssl = profile.ssl,
                BpCount = profile.cf_business_processes.Where(x => x.is_deleted == 0).Count(),
            };
        }

        /// <summary>
        /// A blank or whitespace-only name is rejected before any database read. ProfileId 0
        /// selects create, and any other value selects update of that id.
        /// </summary>
        public GlobalLfProfileDC CreateOrUpdateProfile(GlobalLfProfileDC profileDC)
        {
            if (string.IsNullOrWhiteSpace(profileDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.GLOBAL_PROFILE_NAME_EMPTY);
            }
            
            var profileList = GlobalProfileRepository.GetAll();
            return profileDC.ProfileId == 0? CreateProfile(profileDC, profileList) : UpdateProfile(profileDC, profileList);            
        }

        private GlobalLfProfileDC CreateProfile(GlobalLfProfileDC profileDC, IEnumerable<global_lfrepo_profiles> profileList)
        {
            // The comparison lowercases both sides, so "Main" and "main" count as duplicates.
            if (profileList.Any(p => p.name.ToLower() == profileDC.Name.ToLower()))
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.GLOBAL_PROFILE_NAME_DUPLICATE, profileDC.Name);
            }

            // The encrypted value is computed up front but only stored if the connection test
            // below succeeds.
            string encryptedPw = LFEncryptionProvider.Encrypt(profileDC.Password);

            global_lfrepo_profiles repositoryProfile;
            try
            {
                ValidateRepositoryConnection(profileDC, profileDC.Password);
            }
            catch (System.Exception e)
            {
                // Forms errors go to the caller unchanged. Any other failure is logged and
                // returned as a contract with ProfileId 0 and ErrorMsg set, with nothing inserted,
                // so callers must check ProfileId rather than expect an exception.
                if (e is LFFormsException)
                {
                    throw e;
                }

                FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.GLOBAL_PROFILE_ASYNC_REPO_ACCESS_FAILED));
                return new GlobalLfProfileDC { ProfileId = 0, ErrorMsg = e.Message };
            }

            repositoryProfile = new global_lfrepo_profiles
            {
                name = profileDC.Name,
                server = profileDC.Server,
                repository = profileDC.Repository,
                username = profileDC.UserName,
                password = encryptedPw,
                ssl = profileDC.Ssl,
            };

            // Auditing and conversion come after Commit, so they read the entity as saved.
            GlobalProfileRepository.InsertGraph(repositoryProfile);
            AppContext.Commit();

            AuditRepoProfileCreate(repositoryProfile);
            return ConvertToProfileDataContract(repositoryProfile);
        }

        private GlobalLfProfileDC UpdateProfile(GlobalLfProfileDC profileDC, IEnumerable<global_lfrepo_profiles> profileList)
        {
            // The target is looked up in the already loaded list, not by a fresh Find; an unknown
            // id falls through to the GLOBAL_PROFILE_NOT_FOUND throw at the end.
            var currentProfile = profileList.FirstOrDefault(p => p.profile_id == profileDC.ProfileId);
            if (currentProfile != null)
            {
                // The snapshot is taken before any field changes, because currentProfile is later
                // modified in place and would otherwise show only new values.
                var beforeUpdateModel = AuditBeforeRepoProfileChange(currentProfile);

                // The profile itself is excluded, so keeping the same name or only changing its
                // case passes.
                if (profileList.Any(p => p.profile_id != currentProfile.profile_id && p.name.ToLower() == profileDC.Name.ToLower()))
                {
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.GLOBAL_PROFILE_NAME_DUPLICATE, profileDC.Name);
                }

                string encryptedPw;
                string rawPassword;
                // When the submitted password equals this fixed literal, the stored encrypted
                // password is kept and decrypted only for the connection test. Any other value is
                // taken as a new password and encrypted.
                if (profileDC.Password == "######")
                {
                    encryptedPw = currentProfile.password;
                    rawPassword = LFEncryptionProvider.Decrypt(currentProfile.password);
                }
                else
                {
                    encryptedPw = LFEncryptionProvider.Encrypt(profileDC.Password);
                    rawPassword = profileDC.Password;
                }

                // Same failure handling as create; the entity has not been touched yet, so an
                // error result leaves the stored profile unchanged.
                try
                {
                    ValidateRepositoryConnection(profileDC, rawPassword);
                }
                catch (System.Exception e)
                {
                    if (e is LFFormsException)
                    {
                        throw e;
                    }

                    FormsLoggingService.Current.HandleError(FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.GLOBAL_PROFILE_ASYNC_REPO_ACCESS_FAILED));
                    return new GlobalLfProfileDC { ProfileId = 0, ErrorMsg = e.Message };
                }

                // Fields are assigned only after the test session succeeded with the exact
                // credentials being saved.
                currentProfile.name = profileDC.Name;
                currentProfile.server = profileDC.Server;
                currentProfile.repository = profileDC.Repository;
                currentProfile.username = profileDC.UserName;
                currentProfile.password = encryptedPw;
                currentProfile.ssl = profileDC.Ssl;

                AppContext.Commit();
                // Runs after Commit so the routing engine is reset only once the new settings are
                // saved. Its failures are swallowed and never fail the update.
                ResetGlobalProfileForAutoRetry(currentProfile.profile_id);

                AuditAfterRepoProfileChange(beforeUpdateModel, currentProfile);

                return ConvertToProfileDataContract(currentProfile);
            }
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_NOT_FOUND);
        }

        /// <summary>
        /// Opens a session with the given credentials and closes it at once. Any exception from
        /// CreateSession reaches the caller's catch block, which decides between rethrowing and
        /// returning an error contract.
        /// </summary>
        private void ValidateRepositoryConnection(GlobalLfProfileDC repositoryProfile, string password)
        {
            var session = LFHelper.Current.CreateSession(repositoryProfile.Server, repositoryProfile.Repository, repositoryProfile.UserName, password, repositoryProfile.Ssl, false);
            session.Close();
        }

        public void DeleteProfile(int id)
        {
            var profile = GlobalProfileRepository.Find(id);
            if (profile == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_NOT_FOUND);
            }

            // Counts non-deleted entries in cf_bp_steps, not in cf_business_processes, so only a
            // step still referencing the profile blocks deletion.
            var connectedBps = profile.cf_bp_steps.Where(s =>s.is_deleted == 0).Count();
            if (connectedBps > 0)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_BP_CONNECTED);
            }

            // The snapshot is taken before DeleteProfile so the event's id and name come from the
            // profile as it was.
            var beforeDeleteModel = AuditBeforeRepoProfileDelete(profile);

            GlobalProfileRepository.DeleteProfile(profile);

            AuditAfterRepoProfileDelete(beforeDeleteModel);

            AppContext.Commit();
        }

        public void RemoveProcesses(int profileId, List<int> bpIds)
        {
            var profile = GlobalProfileRepository.Find(profileId);
            if (profile == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_NOT_FOUND);
            }
            // Records every attached process before any removal; the audit step compares this with
            // the collection afterwards to find what was actually removed.
            var bpNamesByIdBeforeRemove = profile.cf_business_processes.ToDictionary(bp => bp.bp_id, bp => bp.name);

            var needUpdateDb = false;
            // A null or empty list does nothing, with no commit and no audit event.
            if (bpIds != null && bpIds.Count() > 0)
            {
                var exceptions = new List<System.Exception>();
                foreach(int bpId in bpIds)
                {
                    // Each id runs on its own. The helper is given the exceptions list, which is
                    // read after the loop, so one failing id does not stop the others.
                    CommonHelper.ExecuteTaskCollectingException(() =>
                    {
                        // Ids that match no business process are skipped without error.
                        var bp = cf_business_processes.GetBusinessProcessByBpId(this.AppContext, bpId, null);
                        if (bp != null)
                        {
                            // A process with any step still using this profile is refused by name.
                            // Otherwise it is only unlinked from the profile's collection, not
                            // deleted, and a commit is flagged.
                            if (BusinessProcessRepository.CountOfStepsUsingGlobalProfile(bpId, profileId) > 0)
                            {
                                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.GLOBAL_PROFILE_BP_IN_USE, bp.name);
                            }
                            else
                            {
                                profile.cf_business_processes.Remove(bp);
                                needUpdateDb = true;
                            }
                        }
                        return;
                    }, exceptions);
                }

                // Commit runs only if at least one process was unlinked, and a failing commit is
                // collected alongside the per-id errors.
                if (needUpdateDb)
                {
                    CommonHelper.ExecuteTaskCollectingException(() => 
                    {
                        AppContext.Commit();
                        return;
                    }, exceptions);
                }

                // Auditing runs before the partial-failure throw, so successful removals are
                // recorded. For example, with ids {4, 9}, if 4 is unlinked and 9 is in use, the
                // event lists 4 and the exception then reports 9.
                AuditAfterRepoProcessRemove(profile, bpNamesByIdBeforeRemove);

                if (exceptions.Count > 0)
                {
                    // All collected messages are joined with newlines into one error.
                    string errMsg = string.Join(System.Environment.NewLine, exceptions.Select(e => e.Message));
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.GLOBAL_PROFILE_PROCESSES_CLEAN_PARTIAL_FAILURE, errMsg);
                }
            }
        }

        /// <summary>
        /// Builds a new routing engine proxy on each call and asks it to reset this profile. Any
        /// failure is ignored because the reset is optional.
        /// </summary>
        public void ResetGlobalProfileForAutoRetry(int profileId)
        {
            try
            {
                FormsModel.SharedContracts.IRoutingEngineServiceProxy proxy = new FormsModel.SharedContracts.RoutingEngineServiceProxy();
                proxy.ResetGlobalProfile(profileId);
            }
            catch
            {
                // do not expose error here since it is optional action
            }
        }

        /// <summary>
        /// Like the other audit helpers, it returns at once when the logger is disabled. When
        /// enabled, it reads the user agent and identity from HttpContext.Current, so it needs an
        /// active request.
        /// </summary>
        private void AuditRepoProfileCreate(global_lfrepo_profiles profile)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var auditModel = new Forms.Auditing.Model.AuditRepoProfileModel(profile.profile_id, profile.name, profile.server, profile.repository, profile.username, profile.ssl);
            Forms.Auditing.Event.FormsAuditEventFactory.RepositoryProfileCreate(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity, auditModel, true).Record();
        }

        /// <summary>
        /// When auditing is off, an empty model is returned instead of null, so the caller can pass
        /// it along; AuditAfterRepoProfileChange then returns before using it.
        /// </summary>
        private Forms.Auditing.Model.AuditRepoProfileModel AuditBeforeRepoProfileChange(global_lfrepo_profiles profile)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return new Forms.Auditing.Model.AuditRepoProfileModel();
            }
            var auditModel = new Forms.Auditing.Model.AuditRepoProfileModel(profile.profile_id, profile.name, profile.server, profile.repository, profile.username, profile.ssl); 
            return auditModel;
        }

        /// <summary>
        /// Records the before and after snapshots together, so the event shows both the old and the
        /// new connection settings.
        /// </summary>
        private void AuditAfterRepoProfileChange(Forms.Auditing.Model.AuditRepoProfileModel oldModel, global_lfrepo_profiles newProfile)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var auditModel = new Forms.Auditing.Model.AuditRepoProfileModel(newProfile.profile_id, newProfile.name, newProfile.server, newProfile.repository, newProfile.username, newProfile.ssl);
            Forms.Auditing.Event.FormsAuditEventFactory.RepositoryProfileChange(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity, oldModel, auditModel).Record();
        }

        private Forms.Auditing.Model.AuditRepoProfileModel AuditBeforeRepoProfileDelete(global_lfrepo_profiles profile)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return new Forms.Auditing.Model.AuditRepoProfileModel();
            }
            var auditModel = new Forms.Auditing.Model.AuditRepoProfileModel(profile.profile_id, profile.name, profile.server, profile.repository, profile.username, profile.ssl); 
            return auditModel;
        }

        /// <summary>
        /// Only the id and name from the snapshot go into the delete event.
        /// </summary>
        private void AuditAfterRepoProfileDelete(Forms.Auditing.Model.AuditRepoProfileModel model)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var deleteEvent = Forms.Auditing.Event.FormsAuditEventFactory.RepositoryProfileDelete(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity, model.ProfileId, model.ProfileName);
            deleteEvent.Record();
        }

        private void AuditAfterRepoProcessRemove(global_lfrepo_profiles profile, Dictionary<int, string> bpNamesByIdBeforeRemove)
        {
            if (!Forms.Auditing.Service.FormsAuditingService.Current.AuditEventLoggerEnabled)
            {
                return;
            }
            var bpNamesByIdAfterRemove = profile.cf_business_processes.ToDictionary(bp => bp.bp_id, bp => bp.name);
            // Except compares key-value pairs. Before {1:A, 2:B, 3:C} and after {1:A, 3:C} give
            // {2:B}. The added set is always passed empty, and no event is recorded when nothing
            // was removed.
            var bpKvsRemoved = bpNamesByIdBeforeRemove.Except(bpNamesByIdAfterRemove);
            var removedBpNamesById = bpKvsRemoved.ToDictionary(bp => bp.Key, bp => bp.Value);
            if (removedBpNamesById.Any())
            { 
                var changeEvent = Forms.Auditing.Event.FormsAuditEventFactory.RepositoryProfileProcessesAddOrRemove(System.Web.HttpContext.Current.Request.UserAgent, System.Web.HttpContext.Current.User.Identity, profile.profile_id, profile.name, new Dictionary<int, string>(), removedBpNamesById);
                changeEvent.Record();
            }
        }
    }
}
