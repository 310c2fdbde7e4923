/*
 * Wraps an Entity Framework database context as a unit of work whose state is a context reference,
 * an ownership flag and a set of cached repositories. The context comes either from the caller or
 * from GetPersistenceContext on first use. The Commit methods save through it, and
 * ClearPersistenceContext or Dispose drops it along with every repository. Each repository
 * property builds its repository over this object on first read and caches it until the next
 * clear. The three commit forms react differently to an optimistic concurrency failure: Commit
 * rethrows, Commit(int) reloads and retries, and TryCommit reloads and returns false.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The application context the web application's and the services' contexts build on: it opens the forms
    /// database (<see cref="LFFormsEntities"/>) on first use, or works over a database context it is given,
    /// saves its changes, and makes the repositories over itself on first use.
    /// </summary>
    public class EntityContext : IEntityContext, IUnitOfWork, IDisposable
    {
        /// <summary>The database context of this application context; null until first used.</summary>
        protected IFormsEntities _dbContext;

        /// <summary>Whether this context opened <see cref="_dbContext"/> itself, and so disposes it.</summary>
        private bool _ownsDbContext;

        /// <summary>
        /// This leaves _dbContext null, so the first GetPersistenceContext call opens an owned
        /// LFFormsEntities.
        /// </summary>
        public EntityContext()
        {
        }

        /// <summary>
        /// An application context over a database context that the caller opened and disposes.
        /// </summary>
        public EntityContext(IFormsEntities dbContext)
        {
            // _ownsDbContext stays false, so ClearPersistenceContext and Dispose drop this
            // reference without disposing it.
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns the held database context cast to FormsEntities, creating an owned one first if
        /// none is held. A context given to the constructor must be a FormsEntities, or the cast
        /// throws InvalidCastException.
        /// </summary>
        public virtual FormsEntities GetPersistenceContext()
        {
            if (_dbContext == null)
            {
                InitializePersistenceContext();
            }
            return (FormsEntities)_dbContext;
        }

        /// <summary>
        /// Replaces any current database context with a new owned one. The clear runs first so that
        /// an owned old context is disposed and the cached repositories, built over the old
        /// context, are dropped.
        /// </summary>
        public virtual void InitializePersistenceContext()
        {
            ClearPersistenceContext();
            _dbContext = new LFFormsEntities();
            // Marking the context as owned makes the next clear or Dispose dispose it.
            _ownsDbContext = true;
        }

        /// <summary>
        /// Forgets the database context and every cached repository, disposing the context only
        /// when this object opened it. Because the reference is nulled even for a caller's context,
        /// the next GetPersistenceContext opens a new owned one.
        /// </summary>
        public virtual void ClearPersistenceContext()
        {
            if (_dbContext != null && _ownsDbContext)
            {
                _dbContext.Dispose();
            }
            _dbContext = null;
            _ownsDbContext = false;
            ClearRepositories();
        }

        public void Commit()
        {
            // With no database context held, nothing has been tracked, so nothing is saved and no
            // context is opened.
            if (_dbContext != null)
            {
                _dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Saves, and on an optimistic concurrency failure reloads the conflicting entries and
        /// tries again, up to retries more times before rethrowing. Reloading overwrites those
        /// entries with stored values, so a retry saves the remaining changes. For example, retries
        /// = 2 allows three attempts: the third failure finds retries at 0 and rethrows. Other
        /// exceptions propagate at once.
        /// </summary>
        public void Commit(int retries)
        {
            while (true)
            {
                try
                {
                    Commit();
                    return;
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // The post-decrement means the check sees the old count, so retries of 0 or
                    // less allows a single attempt.
                    if (retries-- <= 0)
                    {
                        throw;
                    }
                    foreach (var entry in ex.Entries)
                    {
                        // Reload replaces the entry's values with the stored row, discarding this
                        // context's edits to that entity.
                        entry.Reload();
                    }
                }
            }
        }

        /// <summary>
        /// Makes a single save attempt with no model to refresh: true on success, false after a
        /// concurrency failure.
        /// </summary>
        public bool TryCommit()
        {
            return TryCommit<object>(null);
        }

        /// <summary>
        /// Makes one save attempt. On a concurrency failure it reloads the conflicting entries and
        /// refreshes modelToRefresh from the database when that model is an entity this context
        /// tracks, then returns false instead of throwing. Other exceptions propagate.
        /// </summary>
        public bool TryCommit<T>(T modelToRefresh)
        {
            try
            {
                Commit();
                return true;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                foreach (var entry in ex.Entries)
                {
                    entry.Reload();
                }
                // Boxing to object lets the null, value-type and tracking checks work for any T. A
                // value type is never an entity, and the reference-equality scan ensures only a
                // tracked object is refreshed.
                object model = modelToRefresh;
                if (model != null && !(model is ValueType) && GetPersistenceContext().ChangeTracker.Entries().Any(e => e.Entity == model))
                {
                    // StoreWins overwrites the model's values with the database's, so the caller
                    // sees the stored state even when the model was not among the failed entries.
                    GetPersistenceContext().ConvertToObjectContext().Refresh(RefreshMode.StoreWins, model);
                }
                return false;
            }
        }

        /// <summary>
        /// Loads the named navigation property (a reference or a collection) of an entity of this context.
        /// </summary>
        public void ForceLoadNavigationProperty<T>(T entity, string navigationProperty) where T : class
        {
            // Casting to the non-generic entry makes Member return its runtime entry type, so a
            // DbCollectionEntry marks a collection. Any other member is loaded as a reference, and
            // a name that is not a navigation property makes one of these calls throw.
            var entry = GetPersistenceContext().Entry(entity);
            if (((DbEntityEntry)entry).Member(navigationProperty) is System.Data.Entity.Infrastructure.DbCollectionEntry)
            {
                entry.Collection(navigationProperty).Load();
            }
            else
            {
                entry.Reference(navigationProperty).Load();
            }
        }

        #region Repositories

        private ICustomErrorEventRepository _CustomErrorEventRepository;
        /// <summary>
        /// Every repository property follows this pattern: ?? returns the cached instance, or
        /// builds one over this object and stores it, so each read until the next clear returns the
        /// same repository.
        /// </summary>
        public ICustomErrorEventRepository CustomErrorEventRepository { get { return _CustomErrorEventRepository ?? (_CustomErrorEventRepository = new CustomErrorEventRepository(this)); } }

        private IDashboardRepository _DashboardRepository;
        public IDashboardRepository DashboardRepository { get { return _DashboardRepository ?? (_DashboardRepository = new DashboardRepository(this)); } }

        private IDraftLockoutRepository _DraftLockoutRepository;
        public IDraftLockoutRepository DraftLockoutRepository { get { return _DraftLockoutRepository ?? (_DraftLockoutRepository = new DraftLockoutRepository(this)); } }

        private IFileRepository _FileRepository;
        public IFileRepository FileRepository { get { return _FileRepository ?? (_FileRepository = new FileRepository(this)); } }

        private IFormRepository _FormRepository;
        public IFormRepository FormRepository { get { return _FormRepository ?? (_FormRepository = new FormRepository(this)); } }

        private ILandingRepository _LandingRepository;
        public ILandingRepository LandingRepository { get { return _LandingRepository ?? (_LandingRepository = new LandingRepository(this)); } }

        private IListRepository _ListRepository;
        public IListRepository ListRepository { get { return _ListRepository ?? (_ListRepository = new ListRepository(this)); } }

        private ILogoRepository _LogoRepository;
        public ILogoRepository LogoRepository { get { return _LogoRepository ?? (_LogoRepository = new LogoRepository(this)); } }

        private ILookUpRuleRepository _LookUpRuleRepository;
        public ILookUpRuleRepository LookUpRuleRepository { get { return _LookUpRuleRepository ?? (_LookUpRuleRepository = new LookUpRuleRepository(this)); } }

        private IMemberRepository _MemberRepository;
        public IMemberRepository MemberRepository { get { return _MemberRepository ?? (_MemberRepository = new MemberRepository(this)); } }

        private IPredictionRepository _PredictionRepository;
        public IPredictionRepository PredictionRepository { get { return _PredictionRepository ?? (_PredictionRepository = new PredictionRepository(this)); } }

        private IReportSchedulingRepository _ReportSchedulingRepository;
        public IReportSchedulingRepository ReportSchedulingRepository { get { return _ReportSchedulingRepository ?? (_ReportSchedulingRepository = new ReportSchedulingRepository(this)); } }

        private ISimulationRepository _SimulationRepository;
        public ISimulationRepository SimulationRepository { get { return _SimulationRepository ?? (_SimulationRepository = new SimulationRepository(this)); } }

        private ISubmissionRepository _SubmissionRepository;
        public ISubmissionRepository SubmissionRepository { get { return _SubmissionRepository ?? (_SubmissionRepository = new SubmissionRepository(this)); } }

        private ITeamRepository _TeamRepository;
        public ITeamRepository TeamRepository { get { return _TeamRepository ?? (_TeamRepository = new TeamRepository(this)); } }

        private ITenantRepository _TenantRepository;
        public ITenantRepository TenantRepository { get { return _TenantRepository ?? (_TenantRepository = new TenantRepository(this)); } }

        private IThemeRepository _ThemeRepository;
        public IThemeRepository ThemeRepository { get { return _ThemeRepository ?? (_ThemeRepository = new ThemeRepository(this)); } }

        private IUserRepository _UserRepository;
        public IUserRepository UserRepository { get { return _UserRepository ?? (_UserRepository = new UserRepository(this)); } }

        private IVarEntityRepository _VarEntityRepository;
        public IVarEntityRepository VarEntityRepository { get { return _VarEntityRepository ?? (_VarEntityRepository = new VarEntityRepository(this)); } }

        private IWorkerInstanceHistoryRepository _WorkerInstanceHistoryRepository;
        public IWorkerInstanceHistoryRepository WorkerInstanceHistoryRepository { get { return _WorkerInstanceHistoryRepository ?? (_WorkerInstanceHistoryRepository = new WorkerInstanceHistoryRepository(this)); } }

        private IWorkerInstanceToResumeRepository _WorkerInstanceToResumeRepository;
        public IWorkerInstanceToResumeRepository WorkerInstanceToResumeRepository { get { return _WorkerInstanceToResumeRepository ?? (_WorkerInstanceToResumeRepository = new WorkerInstanceToResumeRepository(this)); } }

        private IWorkerInstanceToResumeArchiveRepository _WorkerInstanceToResumeArchiveRepository;
        public IWorkerInstanceToResumeArchiveRepository WorkerInstanceToResumeArchiveRepository { get { return _WorkerInstanceToResumeArchiveRepository ?? (_WorkerInstanceToResumeArchiveRepository = new WorkerInstanceToResumeArchiveRepository(this)); } }

        private IBusinessProcessRepository _BusinessProcessRepository;
        public IBusinessProcessRepository BusinessProcessRepository { get { return _BusinessProcessRepository ?? (_BusinessProcessRepository = new BusinessProcessRepository(this)); } }

        private IOptionRepository _OptionRepository;
        public IOptionRepository OptionRepository { get { return _OptionRepository ?? (_OptionRepository = new OptionRepository(this)); } }

        private IStaticReportRepository _StaticReportRepository;
        public IStaticReportRepository StaticReportRepository { get { return _StaticReportRepository ?? (_StaticReportRepository = new StaticReportRepository(this)); } }

        /// <summary>The repositories work over the database context: a new one gets new repositories.</summary>
        private void ClearRepositories()
        {
            // All 25 cached repository fields are nulled here; any new repository field must be
            // added too, or it would outlive a context reset and keep working over the old
            // context.
            _BusinessProcessRepository = null;
            _OptionRepository = null;
            _StaticReportRepository = null;
            _CustomErrorEventRepository = null;
            _DashboardRepository = null;
            _DraftLockoutRepository = null;
            _FileRepository = null;
            _FormRepository = null;
            _LandingRepository = null;
            _ListRepository = null;
            _LogoRepository = null;
            _LookUpRuleRepository = null;
            _MemberRepository = null;
            _PredictionRepository = null;
            _ReportSchedulingRepository = null;
            _SimulationRepository = null;
            _SubmissionRepository = null;
            _TeamRepository = null;
            _TenantRepository = null;
            _ThemeRepository = null;
            _UserRepository = null;
            _VarEntityRepository = null;
            _WorkerInstanceHistoryRepository = null;
            _WorkerInstanceToResumeRepository = null;
            _WorkerInstanceToResumeArchiveRepository = null;
        }

        #endregion

        /// <summary>
        /// Drops the database context and repositories, disposing the context only if owned. The
        /// object is still usable afterwards, since the next GetPersistenceContext opens a new
        /// owned context.
        /// </summary>
        public void Dispose()
        {
            ClearPersistenceContext();
            GC.SuppressFinalize(this);
        }
    }
}
