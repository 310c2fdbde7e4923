using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Repositories.Variables;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The repositories of the request's application context, as the query services reach them.
    /// </summary>
    public partial interface IWebApiContext
    {
        /// <summary>
        /// These are getter-only: services use the repositories the context gives and cannot
        /// replace them. Only Authkey can be set.
        /// </summary>
        ITeamRepository TeamRepository { get; }
        /// <summary>
        /// DraftServices reads the signed-in user's drafts through this repository's GetDrafts, not
        /// through SubmissionRepository.
        /// </summary>
        IUserRepository UserRepository { get; }
        IOptionRepository OptionRepository { get; }
        IBusinessProcessRepository BusinessProcessRepository { get; }
        IDashboardRepository DashboardRepository { get; }
        IPredictionRepository PredictionRepository { get; }
        ITenantRepository TenantRepository { get; }
        IFormRepository FormRepository { get; }
        IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get; }
        IReportSchedulingRepository ReportSchedulingRepository { get; }
        IStaticReportRepository StaticReportRepository { get; }
        IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get; }
        IMainInstanceRepository MainInstanceRepository { get; }
        IFormulaRepository FormulaRepository { get; }
        IDatasetRepository DatasetRepository { get; }

        /// <summary>The submissions and drafts, over the application context (its own repository).</summary>
        ISubmissionRepository SubmissionRepository { get; }

        /// <summary>The auth key the call carries (a page calling without a session), null when none.</summary>
        string Authkey { get; set; }
    }
}
