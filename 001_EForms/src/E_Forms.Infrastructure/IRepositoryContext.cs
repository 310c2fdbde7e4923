/*
 * Exposes one read-only accessor per entity repository, so a caller holding this context can reach
 * forms, submissions, users, tenants, worker instances and the other stores through a single
 * object. The repository interfaces come from QuaraZo.EntityModels.Repositories. The context only
 * hands the repositories out; how they share a connection or unit of work is left to the
 * implementing class.
 */
namespace E_Forms.Infrastructure
{
    using QuaraZo.EntityModels.Repositories;

    /// <summary>
    /// Defines methods that are used to interface with repositories.
    /// </summary>
    public interface IRepositoryContext
    {
        /// <summary>
        /// Every member is a getter with no setter, so the implementing class decides when each
        /// repository is created.
        /// </summary>
        IAvatarRepository AvatarRepository { get; }

        IBusinessProcessRepository BusinessProcessRepository { get; }

        IDashboardRepository DashboardRepository { get; }

        IFileRepository FileRepository { get; }

        IFormRepository FormRepository { get; }

        IFormulaRepository FormulaRepository { get; }

        ILogoRepository LogoRepository { get; }

        ILookUpRuleRepository LookUpRuleRepository { get; }

        IOptionRepository OptionRepository { get; }

        ISubmissionRepository SubmissionRepository { get; }

        ITeamRepository TeamRepository { get; }

        ITenantRepository TenantRepository { get; }

        IUserRepository UserRepository { get; }

        IWorkerInstanceHistoryRepository WorkerInstanceHistoryRepository { get; }

        IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get; }

        IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get; }

        IMemberRepository MemberRepository { get; }

        IVarEntityRepository VarEntityRepository { get; }

        IListRepository ListRepository { get; }

        ILandingRepository LandingRepository { get; }

        ICustomErrorEventRepository CustomErrorEventRepository { get; }

        IStaticReportRepository StaticReportRepository { get; }

        ISimulationRepository SimulationRepository { get; }

        IPredictionRepository PredictionRepository { get; }

        IReportSchedulingRepository ReportSchedulingRepository { get; }

        IDraftLockoutRepository DraftLockoutRepository { get; }
    }
}
