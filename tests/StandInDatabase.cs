using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using QuaraZo.EntityModels;
using SqlServerStandIn;

// One test at a time: no test starts System.Web while another opens the database.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>An application context over its own context of the forms database (the stand-in).</summary>
    internal class TestAppContext : IEntityContext
    {
        private readonly FormsEntities db = StandInDatabase.Context();
        public FormsEntities GetPersistenceContext() => db;
    }

    /// <summary>
    /// The forms database of the tests: the SQL Server stand-in that App.config registers. The same registration
    /// is also made in code, and the database is opened by its connection string rather than by its name in
    /// App.config, because a test that starts System.Web swaps the configuration system of the process, after
    /// which App.config can no longer be read.
    /// </summary>
    internal static class StandInDatabase
    {
        private class Configuration : DbConfiguration
        {
            public Configuration()
            {
                SetProviderFactory("SqlServerStandIn", StandInProviderFactory.Instance);
                SetProviderServices("SqlServerStandIn", StandInProviderServices.Instance);
                SetDefaultConnectionFactory(new ConnectionFactory());
            }
        }

        private class ConnectionFactory : IDbConnectionFactory
        {
            public DbConnection CreateConnection(string connectionString)
            {
                var connection = StandInProviderFactory.Instance.CreateConnection();
                connection.ConnectionString = connectionString;
                return connection;
            }
        }

        /// <summary>The connection string of App.config's FormsEntities.</summary>
        public const string ConnectionString = "Data Source=Forms";

        /// <summary>A new context over the forms database.</summary>
        public static FormsEntities Context()
        {
            Open();
            return new FormsEntities(ConnectionString);
        }

        private static readonly object Lock = new object();
        private static bool opened;

        public static void Open()
        {
            lock (Lock)
            {
                if (!opened)
                {
                    DbConfiguration.SetConfiguration(new Configuration());
                    opened = true;
                }
            }
        }
    }
}
