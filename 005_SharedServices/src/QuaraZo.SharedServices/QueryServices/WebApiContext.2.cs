using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WebApiContext
    {
        public WebApiContext()
        {
        }

        public WebApiContext(IEntityContext appContext)
        {
            AppContext = appContext;
        }

        // Each repository is made on first use over the application context, so that they share its unit of work.
        private ITeamRepository _TeamRepository;
        public ITeamRepository TeamRepository { get { return _TeamRepository ?? (_TeamRepository = new TeamRepository(AppContext)); } }

        private IUserRepository _UserRepository;
        public IUserRepository UserRepository { get { return _UserRepository ?? (_UserRepository = new UserRepository(AppContext)); } }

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

        private IFormRepository _FormRepository;
        public IFormRepository FormRepository { get { return _FormRepository ?? (_FormRepository = new FormRepository(AppContext)); } }

        private IWorkerInstanceToResumeRepository _WorkerInstanceToResumeRepository;
        public IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get { return _WorkerInstanceToResumeRepository ?? (_WorkerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(AppContext)); } }

        private IWorkerInstanceToResumeArchiveRepository _WorkerInstanceToResumeArchiveRepository;
        public IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get { return _WorkerInstanceToResumeArchiveRepository ?? (_WorkerInstanceToResumeArchiveRepository = new WorkerInstanceToResumeArchiveRepository(AppContext)); } }
    }
}
