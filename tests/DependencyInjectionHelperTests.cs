using E_Forms;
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
            container.Register<IEntityContext>(() => new TestAppContext(), Lifestyle.Scoped);

            using (container.BeginExecutionContextScope())
            {
                var teams = container.GetInstance<ITeamRepository>();
                Assert.IsType<TeamRepository>(teams);
                Assert.Same(teams, container.GetInstance<ITeamRepository>());
                Assert.False(teams.IsTeamNameUsed(System.Guid.NewGuid().ToString()));
                Assert.IsType<FormRepository>(container.GetInstance<IFormRepository>());
            }
            container.Dispose();
        }
    }
}
