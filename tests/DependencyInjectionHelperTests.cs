/*
 * Checks how the web application's SimpleInjector container and Web API dependency resolver hand
 * out services. The first test replaces the entity context with a scoped TestAppContext and
 * resolves repositories inside an execution-context scope. The second registers the default
 * resolver and asks it for two Web API controllers whose constructors take services.
 */
using System.Web.Http;
using E_Forms;
using E_Forms.WebApi.Version1.Controllers;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using SimpleInjector;
using SimpleInjector.Extensions.ExecutionContextScoping;
using Xunit;

namespace Tests
{
    /// <summary>The web application's container hands out the repositories over the request's application context.</summary>
    public class DependencyInjectionHelperTests
    {
        [Fact]
        public void RepositoriesComeOverTheApplicationContextOfTheRequest()
        {
            DependencyInjectionHelper.CreateContainer();
            var container = DependencyInjectionHelper.Container;
            DependencyInjectionHelper.RegisterBaseServices(container);
            // The Scoped entity context can only be resolved inside an active scope, which is why
            // every resolution below sits inside BeginExecutionContextScope.
            container.Register<IEntityContext>(() => new TestAppContext(), Lifestyle.Scoped);

            using (container.BeginExecutionContextScope())
            {
                var teams = container.GetInstance<ITeamRepository>();
                Assert.IsType<TeamRepository>(teams);
                // Assert.Same shows that a second request in the same scope returns the same
                // repository instance.
                Assert.Same(teams, container.GetInstance<ITeamRepository>());
                // A random GUID as the name cannot already be in use, so the repository's query
                // must answer false.
                Assert.False(teams.IsTeamNameUsed(System.Guid.NewGuid().ToString()));
                Assert.IsType<FormRepository>(container.GetInstance<IFormRepository>());
            }
            container.Dispose();
        }

        [Fact]
        public void TheApplicationsContainerMakesTheControllersThatHaveAConstructorForTheirServicesToo()
        {
            DefaultDependencyResolver.Register();
            using (var scope = GlobalConfiguration.Configuration.DependencyResolver.BeginScope())
            {
                Assert.IsType<OAuthController>(scope.GetService(typeof(OAuthController)));
                Assert.IsType<QueryStringAuthenController>(scope.GetService(typeof(QueryStringAuthenController)));
            }
            // Undoes the global registration so that later tests are not resolved through this
            // container.
            DefaultDependencyResolver.CleanUp();
        }
    }
}
