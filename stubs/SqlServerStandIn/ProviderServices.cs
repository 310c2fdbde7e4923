// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file is the provider's entry for Entity Framework: it reuses SQL Server's own
// provider manifest (so store types are SQL Server's), hands EF command definitions that keep the tree,
// and creates, checks and deletes the in-memory databases (and the files that keep them).
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.SqlServer;
using System.Linq;

namespace SqlServerStandIn
{
    public sealed class StandInProviderServices : DbProviderServices
    {
        /// <summary>The SQL Server 2008 manifest: the store types and functions the queries see.</summary>
        public const string ManifestToken = "2008";

        public static StandInProviderServices Instance { get; } = new StandInProviderServices();

        private StandInProviderServices() { }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree) =>
            new StandInCommandDefinition(commandTree);

        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) =>
            SqlProviderServices.Instance.GetProviderManifest(manifestToken);

        private static InMemoryDatabase Db(DbConnection connection) => ((StandInConnection)connection).Db;

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var db = Db(connection);
            lock (db.Sync) db.Know(storeItemCollection);
            return db.Exists();
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var db = Db(connection);
            lock (db.Sync)
            {
                db.Starting(true, null);
                try
                {
                    db.Know(storeItemCollection);
                    db.Create(storeItemCollection);
                }
                finally
                {
                    db.Written(null);
                }
            }
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection) =>
            InMemoryDatabase.Delete(Db(connection));

        /// <summary>A script of comments only: the stand-in lays tables out from the store model when they are
        /// first used, so running this script (as EF's initializer does) does nothing.</summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection) =>
            "-- SQL Server stand-in: these tables are laid out from the store model when first used:\n" +
            string.Concat(storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets).OfType<EntitySet>()
                .Select(s => $"--   {s.Schema}.{s.Table ?? s.Name}\n"));
    }
}
