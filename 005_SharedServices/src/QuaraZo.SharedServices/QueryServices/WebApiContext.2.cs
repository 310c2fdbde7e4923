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

        // The repositories are those of the application context, so that they share its unit of work.
        public ITeamRepository TeamRepository { get { return AppContext.TeamRepository; } }
        public IUserRepository UserRepository { get { return AppContext.UserRepository; } }
        public IOptionRepository OptionRepository { get { return AppContext.OptionRepository; } }
        public IBusinessProcessRepository BusinessProcessRepository { get { return AppContext.BusinessProcessRepository; } }
        public IDashboardRepository DashboardRepository { get { return AppContext.DashboardRepository; } }
        public IPredictionRepository PredictionRepository { get { return AppContext.PredictionRepository; } }
        public ITenantRepository TenantRepository { get { return AppContext.TenantRepository; } }
        public IFormRepository FormRepository { get { return AppContext.FormRepository; } }
        public IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get { return AppContext.WorkerInstanceToResumeRepository; } }
        public IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get { return AppContext.WorkerInstanceToResumeArchiveRepository; } }
    }
}
