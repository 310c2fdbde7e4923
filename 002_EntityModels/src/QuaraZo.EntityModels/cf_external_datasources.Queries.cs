using System.Collections.Generic;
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
    }
}
