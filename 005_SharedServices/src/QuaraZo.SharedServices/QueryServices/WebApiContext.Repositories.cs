/*
 * Gives the Web API context its repositories, each through a property over the application
 * context. Most are created on first read and kept in a field, so every later read returns that
 * same instance. The user and form repositories are instead taken from the application context
 * itself on each read. Read any of them only after AppContext is set, because each one is built
 * from it or read from it.
 */
using Forms.Persistence.EntityFramework.Repositories;
using Forms.Persistence.EntityFramework.Repositories.Variables;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Repositories.Variables;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WebApiContext
    {
        /// <summary>
        /// Leaves AppContext unset. The caller assigns it before reading a repository, and
        /// UserRepository and FormRepository dereference it directly.
        /// </summary>
        public WebApiContext()
        {
        }

        public WebApiContext(IEntityContext appContext)
        {
            AppContext = appContext;
        }

        /// <summary>The auth key the call carries (a page calling without a session), null when none.</summary>
        public string Authkey { get; set; }

        // The repositories the application context holds are its own; each other one is made on first use over the
        // application context, so that they all share its unit of work.
        private ITeamRepository _TeamRepository;
        /// <summary>
        /// The ?? assignment creates the repository only while the field is null. It is built over
        /// whatever AppContext is at that first read, so a later change of AppContext does not
        /// rebuild a repository already made. The same holds for each cached property below.
        /// </summary>
        public ITeamRepository TeamRepository { get { return _TeamRepository ?? (_TeamRepository = new TeamRepository(AppContext)); } }

        /// <summary>
        /// Not cached: each read goes back to AppContext, so it follows any later change of
        /// AppContext, unlike the cached repositories.
        /// </summary>
        public IUserRepository UserRepository { get { return AppContext.UserRepository; } }

        private ISubmissionRepository _SubmissionRepository;
        public ISubmissionRepository SubmissionRepository { get { return _SubmissionRepository ?? (_SubmissionRepository = new SubmissionRepository(AppContext)); } }

        private IOptionRepository _OptionRepository;
        public IOptionRepository OptionRepository { get { return _OptionRepository ?? (_OptionRepository = new OptionRepository(AppContext)); } }

        private IBusinessProcessRepository _BusinessProcessRepository;
        public IBusinessProcessRepository BusinessProcessRepository { get { return _BusinessProcessRepository ?? (_BusinessProcessRepository = new BusinessProcessRepository(AppContext)); } }

        private IDashboardRepository _DashboardRepository;
        public IDashboardRepository DashboardRepository { get { return _DashboardRepository ?? (_DashboardRepository = new DashboardRepository(AppContext)); } }

        private IPredictionRepository _PredictionRepository;
        public IPredictionRepository PredictionRepository { get { return _PredictionRepository ?? (_PredictionRepository = new PredictionRepository(AppContext)); } }

        private ITenantRepository _TenantRepository;
        public ITenantRepository TenantRepository { get { return _TenantRepository ?? (_TenantRepository = new TenantRepository(AppContext)); } }

        public IFormRepository FormRepository { get { return AppContext.FormRepository; } }

        private IWorkerInstanceToResumeRepository _WorkerInstanceToResumeRepository;
        public IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get { return _WorkerInstanceToResumeRepository ?? (_WorkerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(AppContext)); } }
        private IReportSchedulingRepository _ReportSchedulingRepository;
        public IReportSchedulingRepository ReportSchedulingRepository { get { return _ReportSchedulingRepository ?? (_ReportSchedulingRepository = new ReportSchedulingRepository(AppContext)); } }

        private IStaticReportRepository _StaticReportRepository;
        public IStaticReportRepository StaticReportRepository { get { return _StaticReportRepository ?? (_StaticReportRepository = new StaticReportRepository(AppContext)); } }

        /// <summary>
        /// The backing field of WorkerInstanceToResumeArchiveRepository, whose property is declared
        /// at the end of the class and is cached the same way.
        /// </summary>
        private IWorkerInstanceToResumeArchiveRepository _WorkerInstanceToResumeArchiveRepository;
        private IMainInstanceRepository _MainInstanceRepository;
        public IMainInstanceRepository MainInstanceRepository { get { return _MainInstanceRepository ?? (_MainInstanceRepository = new MainInstanceRepository(AppContext)); } }

        private IFormulaRepository _FormulaRepository;
        public IFormulaRepository FormulaRepository { get { return _FormulaRepository ?? (_FormulaRepository = new FormulaRepository(AppContext)); } }

        private IDatasetRepository _DatasetRepository;
        public IDatasetRepository DatasetRepository { get { return _DatasetRepository ?? (_DatasetRepository = new DatasetRepository(AppContext)); } }

        public IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get { return _WorkerInstanceToResumeArchiveRepository ?? (_WorkerInstanceToResumeArchiveRepository = new WorkerInstanceToResumeArchiveRepository(AppContext)); } }
    }
}
