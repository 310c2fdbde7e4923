/*
 * Builds the Simple Injector container for the forms application, registers the base and forms
 * services in it, and installs it as the Web API dependency resolver. The container lives in
 * DependencyInjectionHelper, so Register must run before requests are served, and CleanUp disposes
 * that same container. Scoped registrations chain within one scope: OperationLogger feeds
 * LFFormsEntities, which feeds FormsAppContext, which feeds the profile security service.
 */
using QuaraZo.Api.DataContract.Repository;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using SimpleInjector;
using SimpleInjector.Integration.WebApi;
using System.Web.Http;
using WebCommonCtrls;
using E_Forms.Infrastructure;
using E_Forms.WebApi.Version1.QueryServices;

namespace E_Forms
{
  /// <summary>
  /// Depedency injection class
  /// </summary>
  public class DefaultDependencyResolver
  {
    public static void Register()
    {
      // The container must exist first, because RegisterFormsServices reads
      // DependencyInjectionHelper.Container.
      DependencyInjectionHelper.CreateContainer();
      RegisterFormsServices(DependencyInjectionHelper.Container);

      GlobalConfiguration.Configuration.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(DependencyInjectionHelper.Container);
    }

    public static void CleanUp()
    {
      // The null-conditional makes CleanUp a no-op if Register never created a container.
      DependencyInjectionHelper.Container?.Dispose();
    }

    private static void RegisterFormsServices(Container container)
    {
      try
      {
        DependencyInjectionHelper.RegisterBaseServices(container);
        container.Register<ILFConvertorFactory, LFConvertorFactory>(Lifestyle.Singleton);
        container.Register<ILfFormsRoles, LfFormsRoles>(Lifestyle.Singleton);


        // Scoped, so each scope gets one logger, which the entities instance in that scope shares.
        container.Register<OperationLogger>(() => new OperationLogger("FormsAppContext", EnvironmentSettingService.LogPolicyThreshold), Lifestyle.Scoped);
        container.Register<IFormsEntities>(() => new LFFormsEntities(container.GetInstance<OperationLogger>()), Lifestyle.Scoped);
        container.Register<IEntityContext>(() => new FormsAppContext(container.GetInstance<IFormsEntities>()), Lifestyle.Scoped);

        // Each dependency is resolved from the container when the service is created, so it shares
        // the scoped IEntityContext.
        container.Register<IGlobalLfProfileSecurityService>(() => new GlobalLfProfileSecurityService(container.GetInstance<IEntityContext>(),
                                                                                                     container.GetInstance<IGlobalLfProfileRepository>(),
                                                                                                     container.GetInstance<ILfFormsRoles>(),
                                                                                                     null), 
                                                                                                     Lifestyle.Scoped);

        container.Register<IGlobalLfProfileService, GlobalLfProfileService>(Lifestyle.Scoped);
        container.Register<ILfProfileEverythingServices, LfProfileEverythingServices>(Lifestyle.Scoped);
        container.Register<ILfProfileService, LfProfileServices>(Lifestyle.Scoped);
        container.Register<IOAuthServices, OAuthServices>(Lifestyle.Scoped);
        container.Register<IQueryStringAuthenServices, QueryStringAuthenServices>(Lifestyle.Scoped);

        // Registers the Web API controller types so the resolver can construct them.
        container.RegisterWebApiControllers(GlobalConfiguration.Configuration);
      }
      catch
      {
        // If any registration throws, the container is disposed and the exception rethrown, so
        // Register never sets a resolver.
        container.Dispose();
        throw;
      }
    }
  }
}
