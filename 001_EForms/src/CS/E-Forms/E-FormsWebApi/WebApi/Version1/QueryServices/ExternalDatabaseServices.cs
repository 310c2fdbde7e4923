using QuaraZo.EntityModels;
using SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// The external data sources of lookup rules (a table or a stored procedure of an outside database), field-selected.
    /// </summary>
    public class ExternalDatabaseServices : ApiQueryServices
    {
        private IExternalDatabaseQueryParameters _ExternalDatabaseQueryParameters;

        protected IFieldsSelector _FieldSelector
        {
            get
            {
                return _ExternalDatabaseQueryParameters;
            }
        }

        public ExternalDatabaseServices(IExternalDatabaseQueryParameters externalDatabaseQueryParameters)
        {
            _ExternalDatabaseQueryParameters = externalDatabaseQueryParameters;
        }

        public ExternalDatabaseServices(string db_fields)
            : this(new ExternalDatabaseQueryParameters(db_fields))
        {
        }

        public override bool IsPopulationNone
        {
            get
            {
                return _ExternalDatabaseQueryParameters.GetFieldsRequested() == null;
            }
        }

        public ExternalDatabaseDC ConvertToDataContract(cf_external_datasources source)
        {
            if (source == null || IsPopulationNone)
            {
                return null;
            }

            ExternalDatabaseDC dc = new ExternalDatabaseDC();
            cf_external_databases database = null;
            if (source is cf_external_dbtables table)
            {
                database = table.cf_external_databases;
                if (_FieldSelector.IsSelected(() => dc.TableName)) dc.TableName = table.table_name;
            }
            else if (source is cf_external_stored_procedures procedure)
            {
                database = procedure.cf_external_databases;
                if (_FieldSelector.IsSelected(() => dc.StoredProcedureName)) dc.StoredProcedureName = procedure.stored_procedure_name;
            }

            if (_FieldSelector.IsSelected(() => dc.Id)) dc.Id = source.datasource_id;
            if (_FieldSelector.IsSelected(() => dc.AllowOffline)) dc.AllowOffline = source.allow_offline == 1;
            if (database != null)
            {
                if (_FieldSelector.IsSelected(() => dc.Server)) dc.Server = database.sql_server;
                if (_FieldSelector.IsSelected(() => dc.Database)) dc.Database = database.sql_database;
                if (_FieldSelector.IsSelected(() => dc.User)) dc.User = database.user_account;
            }
            return dc;
        }
    }
}
