/*
 * Sets up the application's single SimpleInjector container. CreateContainer must run before
 * RegisterBaseServices: it makes the container, sets the per-Web-API-request scope that
 * Lifestyle.Scoped refers to, and puts in a constructor rule that picks the constructor with the
 * most parameters. RegisterBaseServices then adds each repository interface as a scoped delegate
 * that builds the concrete repository over the container's IEntityContext. Within one request,
 * each repository is made once and reused, and resolving any of them needs IEntityContext
 * registered.
 */
using Forms.Persistence.EntityFramework.Repositories;
using Forms.Persistence.EntityFramework.Repositories.Variables;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Repositories.Variables;
using SimpleInjector;
using SimpleInjector.Advanced;
using SimpleInjector.Integration.WebApi;
using System;
using System.Linq;
using System.Reflection;

namespace E_Forms
{
    /// <summary>
    /// The dependency container of the web application: made once, with the services every request may ask for.
    /// </summary>
    public static class DependencyInjectionHelper
    {
        /// <summary>
        /// Null until CreateContainer runs; calling CreateContainer again replaces it and drops
        /// every registration made on the old one.
        /// </summary>
        public static Container Container { get; private set; }

        /// <summary>Makes the container; what it registers as scoped lives as long as one Web API request.</summary>
        public static void CreateContainer()
        {
            Container = new Container();
            // Scoped instances are made once per Web API request; resolving a scoped service while
            // no request scope is active throws.
            Container.Options.DefaultScopedLifestyle = new WebApiRequestLifestyle();
            // By default SimpleInjector refuses a type with more than one public constructor; this
            // rule makes it choose one instead.
            Container.Options.ConstructorResolutionBehavior = new MostParametersConstructorBehavior();
        }

        /// <summary>
        /// Where a class has several public constructors (a controller's own one and the one its services are handed
        /// to), the container makes it with the one that takes the most.
        /// </summary>
        private class MostParametersConstructorBehavior : IConstructorResolutionBehavior
        {
            /// <summary>
            /// Called when the container auto-wires a type itself, e.g. a controller that has both
            /// a parameterless and a service-taking constructor.
            /// </summary>
            public ConstructorInfo GetConstructor(Type serviceType, Type implementationType)
            {
                // Example: with constructors () and (IUserRepository, ITeamRepository), the
                // two-parameter one wins. On a tie, the first in GetConstructors order wins, since
                // OrderByDescending keeps that order; a type with no public constructor throws
                // ActivationException naming the type.
                return implementationType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                    ?? throw new ActivationException(implementationType.FullName + " has no public constructor.");
            }
        }

        /// <summary>
        /// Registers the repositories, each over the application context (IEntityContext) of the request.
        /// </summary>
        public static void RegisterBaseServices(Container container)
        {
            // Each repository is built by a delegate, so the constructor rule above does not apply
            // to it and the container cannot inspect its dependencies; the delegate resolves
            // IEntityContext from the captured container when the repository is made.
            container.Register<IBusinessProcessRepository>(() => new BusinessProcessRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            // Registering one interface twice throws, since SimpleInjector forbids overriding by
            // default, so each interface appears once in this list.
            container.Register<IUserRepository>(() => new UserRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IDashboardRepository>(() => new DashboardRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IPredictionRepository>(() => new PredictionRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISimulationRepository>(() => new SimulationRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            // ISimulationRepository and ISimulationRepositoryNew are separate services, each with
            // its own instance per request.
            container.Register<ISimulationRepositoryNew>(() => new SimulationRepositoryNew(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IReportSchedulingRepository>(() => new ReportSchedulingRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IBusinessRuleRepository>(() => new BusinessRuleRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IWorkerInstanceHistoryRepository>(() => new WorkerInstanceHistoryRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IFormulaRepository>(() => new FormulaRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IOptionRepository>(() => new OptionRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISystemSettingRepository>(() => new SystemSettingRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IStaticReportRepository>(() => new StaticReportRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ITeamRepository>(() => new TeamRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISignalRepository>(() => new SignalRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ICustomErrorEventRepository>(() => new CustomErrorEventRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ILandingRepository>(() => new LandingRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ILogoRepository>(() => new LogoRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IMainInstanceRepository>(() => new MainInstanceRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISTLTokenRepository>(() => new STLTokenRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            // All registrations must come before the first GetInstance on the container, which
            // locks it against further Register calls.
            container.Register<IMemberRepository>(() => new MemberRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IFormRepository>(() => new FormRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IThemeRepository>(() => new ThemeRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IVarEntityRepository>(() => new VarEntityRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ICacheRepository>(() => new CacheRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IDraftLockoutRepository>(() => new DraftLockoutRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IEmailApprovalRepository>(() => new EmailApprovalRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IFileRepository>(() => new FileRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IListRepository>(() => new ListRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ILookUpRuleRepository>(() => new LookUpRuleRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            // Every repository here is Scoped, so none outlives the request that made it.
            container.Register<IRoundRobinRepository>(() => new RoundRobinRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISubmissionRecoveryRepository>(() => new SubmissionRecoveryRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ISubmissionRepository>(() => new SubmissionRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<ITenantRepository>(() => new TenantRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IViewRepository>(() => new ViewRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IWorkerInstanceToResumeRepository>(() => new WorkerInstanceToResumeRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IWorkerInstanceToResumeArchiveRepository>(() => new WorkerInstanceToResumeArchiveRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IWorkflowRecoveryRepository>(() => new WorkflowRecoveryRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            container.Register<IDatasetRepository>(() => new DatasetRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
            // This repository, like the others, shares the request's IEntityContext with the rest
            // only if IEntityContext is itself registered as scoped.
            container.Register<IGlobalLfProfileRepository>(() => new GlobalLfProfileRepository(container.GetInstance<IEntityContext>()), Lifestyle.Scoped);
        }
    }
}
