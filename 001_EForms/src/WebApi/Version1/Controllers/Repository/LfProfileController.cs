using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.Api.DataContract;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers.Repository
{
    /// <summary>
    /// For the Repository Profile
    /// </summary>
    public class LfProfileController : BaseRepository
    {
        private ILfProfileService _LfProfileService;
        private ILfProfileEverythingServices _LfProfileEverythingService;

        public LfProfileController(ILfFormsRoles lfFormsRoles, IEntityContext context, ILfProfileEverythingServices lfProfileEverythingService, ILfProfileService lfProfileService, IReportSchedulingRepository reportSchedulingRepository, IGlobalLfProfileSecurityService globalLfProfileSecurityService) : base(lfFormsRoles, context, reportSchedulingRepository, globalLfProfileSecurityService)
        {
            _LfProfileEverythingService = lfProfileEverythingService;
            _LfProfileService = lfProfileService;
        }

        /// <summary>
        /// Get a new Profile.
        /// </summary>
        /// <param name="bpId"></param>
        /// <param name="processId"></param>
        /// <returns></returns>
        [ActionName("DefaultWebApiAction")]
        public LfProfileDCList GetProfile(int bpId, int processId)
        {
            CheckAuth(bpId);
            //Get application profiles, then add in global profiles
            LfProfileDCList lfprofileList = _LfProfileService.GetProfile(E_Forms.Infrastructure.FormsAppContext.Current, processId);
            // get sorted list from global profiles
            var globalprofileList = _GlobalLfProfileSecurityService.GetGlobalProfiles(bpId);
            // add global profiles to application profiles to create a list, since there is no need of separating them when returing results
            lfprofileList.AddRange(globalprofileList);
            return lfprofileList;
        }

        /// <summary>
        /// Save a new Repository Profile of the process.
        /// </summary>
        /// <param name="pToCreate"></param>
        /// <returns></returns>
        [ActionName("DefaultWebApiAction")]
        public LfProfileDC PostProfile([FromBody]LfProfileDC pToCreate)
        {
            CheckAuth(pToCreate.ID, pToCreate.ParentId.Value, pToCreate.ParentType);
            return _LfProfileService.CreateProfile(pToCreate);
        }

        /// <summary>
        /// Scheduling only. Validates the repository connection inside of a specified scheduled report profile without requiring auth.
        /// Returns the profile data on success.
        /// Returns the profile info with error message if connection fails.
        /// Returns a error object if exception occurs.
        /// </summary>
        /// <param name="pToValidate"></param>
        /// <returns></returns>
        [ActionName("ValidateProfile")]
        public LfProfileDC ValidateProfile([FromBody]LfProfileDC pToValidate)
        {
            CheckAuthForScheduledReport(pToValidate.ID, pToValidate.SchedulingID);
            try
            {
                _LfProfileService.ValidateRepositoryConnection(pToValidate, pToValidate.Password);
                return pToValidate;
            }
            catch (LFFormsException lfe)
            {
                throw lfe;
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(E_Forms.Infrastructure.FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.FailToValidateRepositoryConnection));
                return new LfProfileDC
                {
                    ID = 0,
                    errMsg = e.Message
                };
            }
        }

        [ActionName("ValidateProfileWithoutAuth")]
        public LfProfileDC ValidateProfileWithoutAuth([FromBody]LfProfileDC pToValidate)
        {
            try
            {
                _LfProfileService.ValidateRepositoryConnection(pToValidate, pToValidate.Password);
                return pToValidate;
            }
            catch (LFFormsException lfe)
            {
                throw lfe;
            }
            catch (Exception e)
            {
                FormsLoggingService.Current.HandleError(E_Forms.Infrastructure.FormsAppContext.Current, LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.FailToValidateRepositoryConnection));
                return new LfProfileDC
                {
                    ID = 0,
                    errMsg = e.Message
                };
            }
        }

        /// <summary>
        /// Edit an existing Repository Profile of a process.
        /// </summary>
        /// <param name="pToUpdate"></param>
        /// <returns></returns>
        [HttpPut]
        [ActionName("DefaultWebApiAction")]
        public LfProfileDC PutProfile([FromBody]LfProfileDC pToUpdate)
        {
            return _PostInsProfile(pToUpdate);
        }

        /// <summary>
        /// Edit an existing Repository Profile of a process.
        /// </summary>
        /// <param name="pToUpdate"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("PostInsProfile")]
        public LfProfileDC PostInsProfile([FromBody]LfProfileDC pToUpdate)
        {
            return _PostInsProfile(pToUpdate);
        }

        private LfProfileDC _PostInsProfile([FromBody]LfProfileDC pToUpdate)
        {
            CheckAuth(pToUpdate.ID, pToUpdate.ParentId.Value, pToUpdate.ParentType);
            return _LfProfileService.UpdateProfile(pToUpdate);
        }

        /// <summary>
        /// Delete an existing Repository Profile of a process.
        /// </summary>
        /// <param name="id">the id of the profile (sls_id)</param>
        /// <param name="bpId">the bp_id of the parent process</param>
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void DeleteProfile(int id, int bpId)
        {
            CheckAuth(bpId);
            int? processId = cf_bp_lfrepo_profiles.GetById(id, _Context)?.process_id;
            if (!_Context.GetPersistenceContext().cf_bp_processes.Any(p => p.process_id == processId && p.bp_id == bpId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
            _LfProfileService.DeleteProfile(id);
        }

        /// <summary>
        /// For Global
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parentId"></param>
        /// <param name="profileParentType"></param>
        [HttpDelete]
        [ActionName("DefaultWebApiAction")]
        public void DeleteProfile(int id, int parentId, LfProfileParentType profileParentType)
        {
            CheckAuth(id, parentId, profileParentType);
            _LfProfileService.DeleteProfile(id);
        }

        /// <summary>
        /// Get everything information about the Profile. Retrieve the tree views.
        /// </summary>
        /// <param name="bpId"></param>
        /// <param name="profileId"></param>
        /// <param name="elementSelect"></param>
        /// <returns></returns>
        [ActionName("Everything")]
        [HttpGet]
        public LfProfileEverythingDC GetEverything(int bpId, int profileId, string elementSelect, LfProfileType profileType = LfProfileType.Default)
        {
            CheckAuth(bpId);
            return _LfProfileEverythingService.GetEverything(profileId, bpId, profileType, elementSelect);
        }

        /// <summary>
        /// Get everything information about the Profile. Retrieve the tree views and the properties of the element
        /// for the profile passed in. The profile does not have to be saved in the database.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="elementSelect"></param>
        /// <returns></returns>
        [ActionName("EverythingPost")]
        [HttpPost]
        public LfProfileEverythingDC GetEverything([FromBody]LfProfileDC profile, string elementSelect)
        {
            CheckAuthForScheduledReport(profile.ID, profile.SchedulingID);
            return _LfProfileEverythingService.GetEverything(profile, elementSelect);
        }
    }
}
