using Forms.Persistence.EntityFramework.Repositories;
using SimpleInjector;
using SimpleInjector.Integration.WebApi;
using System;
using System.Linq;
using System.Reflection;
using QuaraZo.EntityModels;

namespace SharedServices
{
    /// <summary>
    /// The dependency injection container of the web application (SimpleInjector), one scope a Web API request,
    /// and the base services every part of it uses: the repositories.
    /// </summary>
    public static class DependencyInjectionHelper
    {
        public static Container Container { get; private set; }

        public static void CreateContainer()
        {
            Container = new Container();
            Container.Options.DefaultScopedLifestyle = new WebApiRequestLifestyle();
        }

        /// <summary>
        /// Registers each repository (Forms.Persistence.EntityFramework.Repositories.XRepository) for its interface
        /// (QuaraZo.EntityModels.Repositories.IXRepository), one a request, over the request's IEntityContext.
        /// </summary>
        public static void RegisterBaseServices(Container container)
        {
            var repositories = typeof(TeamRepository).Assembly.GetExportedTypes()
                .Where(t => t.IsClass && !t.IsAbstract && t.Namespace == typeof(TeamRepository).Namespace);
            foreach (Type repository in repositories)
            {
                Type service = repository.GetInterfaces().FirstOrDefault(i => i.Name == "I" + repository.Name);
                ConstructorInfo constructor = repository.GetConstructor(new[] { typeof(IEntityContext) });
                if (service != null && constructor != null)
                {
                    container.Register(service, () => constructor.Invoke(new object[] { container.GetInstance<IEntityContext>() }), Lifestyle.Scoped);
                }
            }
        }
    }
}
