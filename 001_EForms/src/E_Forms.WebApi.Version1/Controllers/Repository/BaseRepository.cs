using Forms.Persistence.EntityFramework.Repositories;
using Obnevio.RepositoryAccess;
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using E_Forms.WebApi.Version1.QueryServices;
using System.Linq;

namespace E_Forms.WebApi.Version1.Controllers.Repository
{
    /// <summary>
    /// Base of the repository-profile controllers and services: who may see or change the repository profiles of a
    /// process or of a scheduled report, and the sign-in to the repository a profile names.
    /// </summary>
    public class BaseRepository : MainController
    {
        protected ILfFormsRoles _LfFormsRoles;
        protected IEntityContext _Context;
        protected IReportSchedulingRepository _ReportSchedulingRepository;
        protected IGlobalLfProfileSecurityService _GlobalLfProfileSecurityService;

        public BaseRepository(ILfFormsRoles lfFormsRoles, IEntityContext context, IReportSchedulingRepository reportSchedulingRepository, IGlobalLfProfileSecurityService globalLfProfileSecurityService)
        {
            _LfFormsRoles = lfFormsRoles;
            _Context = context;
            _ReportSchedulingRepository = reportSchedulingRepository;
            _GlobalLfProfileSecurityService = globalLfProfileSecurityService;
        }

        /// <summary>
        /// For the repository controllers made without arguments: the same services the container gives the others.
        /// </summary>
        public BaseRepository() : this(E_Forms.DependencyInjectionHelper.Container.GetInstance<ILfFormsRoles>(), E_Forms.DependencyInjectionHelper.Container.GetInstance<IEntityContext>(),
            E_Forms.DependencyInjectionHelper.Container.GetInstance<IReportSchedulingRepository>(), E_Forms.DependencyInjectionHelper.Container.GetInstance<IGlobalLfProfileSecurityService>())
        {
        }

        /// <summary>
        /// The signed-in user must administer the business process.
        /// </summary>
        protected void CheckAuth(int bpId)
        {
            if (!_LfFormsRoles.IsUserInRole(_Context, FormsBusinessProcessRole.VIEW_PROCESS_ADMIN_ROLE, bpId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
        }

        /// <summary>
        /// A profile of a process: the signed-in user must administer the process's business process, and a saved
        /// profile must be one of the process. A profile of a scheduled report: see <see cref="CheckAuthForScheduledReport"/>.
        /// </summary>
        protected void CheckAuth(int? profileId, int parentId, LfProfileParentType parentType)
        {
            if (parentType == LfProfileParentType.Schedule)
            {
                CheckAuthForScheduledReport(profileId, parentId);
                return;
            }
            int? bpId = _Context.GetPersistenceContext().cf_bp_processes.Where(p => p.process_id == parentId).Select(p => p.bp_id).FirstOrDefault();
            if (bpId == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
            CheckAuth(bpId.Value);
            if (profileId > 0 && cf_bp_lfrepo_profiles.GetById(profileId.Value, _Context)?.process_id != parentId)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
        }

        /// <summary>
        /// A profile of a scheduled report: the schedule, when it is saved, must exist, and a saved profile must be one of
        /// it (a profile of a schedule not saved yet has none).
        /// </summary>
        protected void CheckAuthForScheduledReport(int? profileId, int? schedulingId)
        {
            if (schedulingId.HasValue && !_ReportSchedulingRepository.ScheduleExists(schedulingId.Value))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
            if (profileId > 0)
            {
                var profile = cf_bp_lfrepo_profiles.GetById(profileId.Value, _Context);
                if (profile == null || profile.scheduling_id != schedulingId)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
                }
            }
        }

        /// <summary>
        /// Signs in to the repository of a saved profile that the business process may use: one of its processes', or a
        /// global one the user or the business process is allowed.
        /// </summary>
        protected Session RetrieveConnectionFromProfileData(int profileId, int bpId, LfProfileType profileType)
        {
            if (profileType == LfProfileType.GLOBAL)
            {
                var global = new GlobalLfProfileRepository(_Context).Find(profileId);
                if (global == null || !_GlobalLfProfileSecurityService.CheckSecurity(bpId, profileId))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
                }
                return LFHelper.Current.CreateSession(global.server, global.repository, global.username, LFEncryptionProvider.Decrypt(global.password), global.ssl, validateLicense: false);
            }
            var profile = cf_bp_lfrepo_profiles.GetById(profileId, _Context);
            if (profile == null || !_Context.GetPersistenceContext().cf_bp_processes.Any(p => p.process_id == profile.process_id && p.bp_id == bpId))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
            return LFHelper.Current.CreateSession(profile.server, profile.repository, profile.username, LFEncryptionProvider.Decrypt(profile.password), profile.ssl, validateLicense: false);
        }

        /// <summary>
        /// Signs in to the repository of a saved profile of a process, whose business process the signed-in user must administer.
        /// </summary>
        protected Session RetrieveConnectionFromProfileData(int profileId)
        {
            int? processId = cf_bp_lfrepo_profiles.GetById(profileId, _Context)?.process_id;
            int? bpId = _Context.GetPersistenceContext().cf_bp_processes.Where(p => p.process_id == processId).Select(p => p.bp_id).FirstOrDefault();
            if (bpId == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InsufficientPrivilege);
            }
            CheckAuth(bpId.Value);
            return RetrieveConnectionFromProfileData(profileId, bpId.Value, LfProfileType.Default);
        }

        /// <summary>
        /// Signs in to the repository a scheduled report's profile names, saved or not: the password "######" of a saved
        /// profile is its stored one.
        /// </summary>
        protected Session RetrieveConnectionFromScheduleProfileData(LfProfileDC profile)
        {
            string password = profile.Password;
            if (profile.ID > 0 && password == "######")
            {
                password = LFEncryptionProvider.Decrypt(cf_bp_lfrepo_profiles.GetById(profile.ID.Value, _Context).password);
            }
            return LFHelper.Current.CreateSession(profile.Server, profile.Repository, profile.UserName, password, profile.Ssl ?? false, validateLicense: false);
        }
    }
}
