/*
 * Describes an external database table linked to a business process, identified by server,
 * database, table name and user. ExternalDatabaseList builds one entry per linked data source
 * whose type is exactly an external table, copying the values from the table row and its parent
 * database row. The same four values later serve as the lookup key when GetExternalDatasource or
 * BusinessProcess.WriteDataToDb turns an entry back into a data source entity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "externaldatabase", Namespace = "")]
    public class ExternalDatabase : BaseModel
    {
        [DataMember(Order = 0, Name = "server", EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(Order = 1, Name = "database", EmitDefaultValue = false)]
        public string Database { get; set; }

        /// <summary>
        /// The mapping in this file never fills StoredProcedure.
        /// </summary>
        [DataMember(Order = 2, Name = "storedProcedure", EmitDefaultValue = false)]
        public string StoredProcedure { get; set; }

        [DataMember(Order = 3, Name = "tableName", EmitDefaultValue = false)]
        public string TableName { get; set; }

        [DataMember(Order = 4, Name = "user", EmitDefaultValue = false)]
        public string User { get; set; }

        /// <summary>The data source's id (cf_external_datasources).</summary>
        [DataMember(Order = 5, Name = "id", EmitDefaultValue = false)]
        public int Id { get; set; }
     

        public ExternalDatabase()
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException unless ds is a cf_external_dbtables. The list
        /// constructor below passes only rows of exactly that type.
        /// </summary>
        public void PopulateFromExternalDatasource(cf_external_datasources ds)
        {
            //get the external database from the data source
            Id = ds.datasource_id;
            Server = ((cf_external_dbtables)ds).cf_external_databases.sql_server;
            Database = ((cf_external_dbtables)ds).cf_external_databases.sql_database;
            TableName = ((cf_external_dbtables)ds).table_name;
            User = ((cf_external_dbtables)ds).cf_external_databases.user_account;
        }

        /// <summary>
        /// Uses the same four-value lookup that BusinessProcess.WriteDataToDb uses.
        /// </summary>
        public cf_external_datasources GetExternalDatasource(EntityModels.IEntityContext appContext)
        {
            return cf_external_datasources.GetExternalDatasourceByParams(appContext, this.Server, this.Database, this.TableName, this.User);
        }
    }

    [CollectionDataContract(Name = "externaldatabaselist", ItemName = "lookup", Namespace = "")]
    [KnownType(typeof(ExternalDatabase))]
    public class ExternalDatabaseList : BaseModelList<ExternalDatabase>
    {
        public ExternalDatabaseList()
        { }

        public ExternalDatabaseList(IEnumerable<ExternalDatabase> databases)
        {
            AddRange(databases);
        }

        public ExternalDatabaseList(cf_business_processes cf_bp)
        {
           
            foreach (var ds in cf_bp.cf_external_datasources) {
                // This is an exact type check, so other data source kinds, and any subclass of the
                // table type, are skipped.
                if(ds.GetType() == typeof(cf_external_dbtables)) {
                    var externalDatabase = new ExternalDatabase();
                    externalDatabase.PopulateFromExternalDatasource(ds);
                    this.Add(externalDatabase);
                }
            }
        }
    }
}
