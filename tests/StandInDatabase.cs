using QuaraZo.EntityModels;

// The database must be opened before any test starts System.Web (see StandInDatabase); tests running in
// parallel could start System.Web while it is being opened, so they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the compiler emit a module initializer on .NET Framework (the attribute ships with .NET 5+).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    /// <summary>
    /// Opens the forms database (the SQL Server stand-in that App.config registers) when the tests load,
    /// before any test starts System.Web: System.Web swaps the configuration system, after which the
    /// provider and the connection string of App.config could no longer be read. LFFormsEntities reads its
    /// connection string once, so it is opened here too.
    /// </summary>
    internal static class StandInDatabase
    {
        /// <summary>
        /// Runs when the test assembly loads, before any test can start System.Web.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Open()
        {
            using (var db = new FormsEntities())
            {
                // Initialize(false) builds the model and opens the database only if that hasn't
                // happened yet.
                db.Database.Initialize(false);
            }
            // The program's own context type is opened as well, while its connection string can
            // still be read.
            using (var db = Context())
            {
                db.Database.Initialize(false);
            }
            // The memory cache reads its settings at its first use; under System.Web's configuration system that needs a web host.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(QuaraZo.CommonUtils.CacheStorage).TypeHandle);
        }

        /// <summary>A new context over the forms database, as the program opens it.</summary>
        internal static FormsEntities Context()
        {
            return new LFFormsEntities();
        }
    }

    /// <summary>An application context of the tests: the program's own, opening the forms database on first use.</summary>
    internal class TestAppContext : EntityContext
    {
    }
}
