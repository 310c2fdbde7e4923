using QuaraZo.EntityModels;

// One test at a time: the database is opened once, before any test starts System.Web (see below).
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
    /// <summary>An application context over its own context of the forms database (the stand-in).</summary>
    internal class TestAppContext : EntityContext
    {
        public TestAppContext() : base(StandInDatabase.Context())
        {
        }
    }

    /// <summary>
    /// Opens the forms database (the SQL Server stand-in that App.config registers) when the tests load,
    /// before any test starts System.Web: System.Web swaps the configuration system, after which the
    /// provider and the connection string of App.config could no longer be read. FormsEntities keeps what
    /// it read the first time, and later contexts reuse it.
    /// </summary>
    internal static class StandInDatabase
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Open()
        {
            using (var db = Context())
            {
                db.Database.Initialize(false);
            }
        }

        /// <summary>A new context over the forms database.</summary>
        public static FormsEntities Context()
        {
            return new FormsEntities("name=FormsEntities");
        }
    }
}
