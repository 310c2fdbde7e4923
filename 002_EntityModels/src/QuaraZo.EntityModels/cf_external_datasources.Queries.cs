using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_external_datasources
    {
        /// <summary>The business processes (not deleted) that use the data source.</summary>
        public static List<cf_business_processes> GetDataSourceBps(IEntityContext appContext, int datasourceId)
        {
            return appContext.GetPersistenceContext().cf_external_datasources.Where(d => d.datasource_id == datasourceId)
                .SelectMany(d => d.cf_business_processes).Where(bp => bp.is_deleted != 1).ToList();
        }

        /// <summary>The tables registered of the external database <paramref name="databaseId"/>.</summary>
        public static List<cf_external_dbtables> GetDataSourceTablesByDbId(IEntityContext appContext, int databaseId)
        {
            return appContext.GetPersistenceContext().cf_external_datasources.OfType<cf_external_dbtables>().Where(t => t.database_id == databaseId).ToList();
        }

        /// <summary>The stored procedures registered of the external database <paramref name="databaseId"/>.</summary>
        public static List<cf_external_stored_procedures> GetDataSourceSPByDbId(IEntityContext appContext, int databaseId)
        {
            return appContext.GetPersistenceContext().cf_external_datasources.OfType<cf_external_stored_procedures>().Where(p => p.database_id == databaseId).ToList();
        }

        /// <summary>
        /// The data source that is table <paramref name="tableName"/> of database <paramref name="database"/> on
        /// <paramref name="server"/>, read as <paramref name="user"/>; or null.
        /// </summary>
        public static cf_external_datasources GetExternalDatasourceByParams(IEntityContext appContext, string server, string database, string tableName, string user)
        {
            return appContext.GetPersistenceContext().cf_external_datasources.OfType<cf_external_dbtables>()
                .FirstOrDefault(t => t.table_name == tableName && t.cf_external_databases.sql_server == server
                    && t.cf_external_databases.sql_database == database && t.cf_external_databases.user_account == user);
        }

        /// <summary>
        /// Brings the database's registered tables in line with <paramref name="tables"/> (its TABLE_SCHEMA and TABLE_NAME
        /// columns): new tables are added, vanished ones removed. Returns the names of the business processes that used a
        /// removed table.
        /// </summary>
        public List<string> SyncDbTables(IEntityContext appContext, int databaseId, int dbType, DataTable tables, bool caseSensitive)
        {
            var db = appContext.GetPersistenceContext();
            var existing = db.cf_external_datasources.OfType<cf_external_dbtables>().Where(t => t.database_id == databaseId).ToList();
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var kept = new List<cf_external_dbtables>();
            foreach (DataRow row in tables.Rows)
            {
                string schema = row["TABLE_SCHEMA"] as string;
                string name = row["TABLE_NAME"].ToString();
                var table = existing.FirstOrDefault(t => string.Equals(t.table_name, name, comparison) && string.Equals(t.table_schema ?? "", schema ?? "", comparison));
                if (table == null)
                {
                    table = new cf_external_dbtables() { database_id = databaseId, table_name = name, table_schema = schema, datasource_type = dbType };
                    db.cf_external_datasources.Add(table);
                }
                kept.Add(table);
            }
            return RemoveDatasources(db, existing.Except(kept));
        }

        /// <summary>
        /// Brings the database's registered stored procedures in line with <paramref name="procedures"/> (its schema_name
        /// and name columns), registered as [schema].[name]. Returns the names of the business processes that used a removed one.
        /// </summary>
        public List<string> SyncDbStoredProcedures(IEntityContext appContext, int databaseId, int dbType, DataTable procedures, bool caseSensitive)
        {
            var db = appContext.GetPersistenceContext();
            var existing = db.cf_external_datasources.OfType<cf_external_stored_procedures>().Where(p => p.database_id == databaseId).ToList();
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var kept = new List<cf_external_stored_procedures>();
            foreach (DataRow row in procedures.Rows)
            {
                string name = "[" + row["schema_name"] + "].[" + row["name"] + "]";
                var procedure = existing.FirstOrDefault(p => string.Equals(p.stored_procedure_name, name, comparison));
                if (procedure == null)
                {
                    procedure = new cf_external_stored_procedures() { database_id = databaseId, stored_procedure_name = name, datasource_type = dbType };
                    db.cf_external_datasources.Add(procedure);
                }
                kept.Add(procedure);
            }
            return RemoveDatasources(db, existing.Except(kept));
        }

        private static List<string> RemoveDatasources(FormsEntities db, IEnumerable<cf_external_datasources> removed)
        {
            var affected = new List<string>();
            foreach (var source in removed.ToList())
            {
                affected.AddRange(source.cf_business_processes.Where(bp => bp.is_deleted != 1).Select(bp => bp.name));
                source.cf_business_processes.Clear();
                db.cf_external_datasources.Remove(source);
            }
            return affected.Distinct().ToList();
        }
    }
}
