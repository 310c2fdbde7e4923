/*
 * Turns the external data sources of lookup rules into contracts holding only the requested
 * fields, and reads a table source's columns and rows through the forms database's own connection.
 * ConvertToDataContract fills each member only when the field selector built from the query
 * parameters picks it. Get and GetDefinition both go through Read, which finds the table source,
 * builds its definition with ConvertToDataContract, runs SELECT * on the table's bracketed name
 * and copies the column names and types and, when asked, every row. The connection is left open or
 * closed as Read found it.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.CommonUtils.Exceptions;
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
        /// <summary>
        /// The query's field request; it also serves as the field selector, so every IsSelected
        /// check reads this same object.
        /// </summary>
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

        /// <summary>
        /// Builds the parameters from the raw field list db_fields.
        /// </summary>
        public ExternalDatabaseServices(string db_fields)
            : this(new ExternalDatabaseQueryParameters(db_fields))
        {
        }

        /// <summary>
        /// True when no field list was requested at all (null, as opposed to an empty or partial
        /// selection); ConvertToDataContract then returns null.
        /// </summary>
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
            // Tables and stored procedures each carry their own database link and name; any other
            // kind of source gets neither, so Server, Database and User stay unset.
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
            // The stored flag is an int: only 1 maps to true, and 0 or any other value maps to
            // false.
            if (_FieldSelector.IsSelected(() => dc.AllowOffline)) dc.AllowOffline = source.allow_offline == 1;
            if (database != null)
            {
                if (_FieldSelector.IsSelected(() => dc.Server)) dc.Server = database.sql_server;
                if (_FieldSelector.IsSelected(() => dc.Database)) dc.Database = database.sql_database;
                if (_FieldSelector.IsSelected(() => dc.User)) dc.User = database.user_account;
            }
            return dc;
        }
        /// <summary>
        /// The offline data source <paramref name="id"/> (a table of an outside database) with its rows: its definition (the
        /// fields asked for), its columns and the values of each row. The table is read through the connection of the forms
        /// database (the outside databases' tables are reached through it, as the data source lists read them).
        /// </summary>
        public ExternalDatabaseDataDC Get(IEntityContext appContext, int id)
        {
            return Read(appContext, id, true);
        }

        /// <summary>The offline data source <paramref name="id"/>'s definition and columns (names and types), without its rows.</summary>
        public ExternalDatabaseDataDC GetDefinition(IEntityContext appContext, int id)
        {
            return Read(appContext, id, false);
        }

        private ExternalDatabaseDataDC Read(IEntityContext appContext, int id, bool withRows)
        {
            var db = appContext.GetPersistenceContext();
            var table = db.cf_external_datasources.OfType<cf_external_dbtables>().FirstOrDefault(t => t.datasource_id == id);
            // A missing id, a source that is not a table (e.g. a stored procedure) and a table
            // with no name all raise the same NO_PRIVILEGE error.
            if (table == null || string.IsNullOrEmpty(table.table_name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NO_PRIVILEGE);
            }
            // Definition is null when no fields were requested and is then left out of the output;
            // Columns is always written, even when empty.
            var result = new ExternalDatabaseDataDC { Definition = ConvertToDataContract(table), Columns = new List<ExternalDatabaseColumnDC>() };
            // For GetDefinition, Rows stays null, so the rows member is omitted from the output.
            if (withRows)
            {
                result.Rows = new List<List<object>>();
            }
            var connection = ((System.Data.Entity.DbContext)db).Database.Connection;
            // True when this method has to open the connection itself; only then is it closed in
            // finally, so a connection the context already holds open stays open for its owner.
            bool opened = connection.State != ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // Each dot-separated part of the name is stripped of its outer brackets, has
                    // any inner ] doubled and is bracketed again: dbo.Orders gives [dbo].[Orders],
                    // and [dbo].[Orders] gives the same.
                    command.CommandText = "SELECT * FROM " + string.Join(".", table.table_name.Split('.').Select(part => "[" + part.Trim('[', ']').Replace("]", "]]") + "]"));
                    using (var reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Columns are listed even without rows; Type is the .NET type's short
                            // name, e.g. Int32 or String.
                            result.Columns.Add(new ExternalDatabaseColumnDC { Name = reader.GetName(i), Type = reader.GetFieldType(i)?.Name });
                        }
                        // With withRows false the condition fails before reader.Read is called, so
                        // no row is fetched.
                        while (withRows && reader.Read())
                        {
                            var row = new List<object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Database NULLs become null rather than DBNull, so they serialize
                                // as null.
                                row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                            }
                            result.Rows.Add(row);
                        }
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
            return result;
        }
    }

    /// <summary>An offline data source as a form reads it: its definition, its columns and (when asked) its rows.</summary>
    [DataContract(Name = "externalDatabaseData", Namespace = "")]
    public class ExternalDatabaseDataDC
    {
        [DataMember(Name = "definition", EmitDefaultValue = false)]
        public ExternalDatabaseDC Definition { get; set; }

        [DataMember(Name = "columns")]
        public List<ExternalDatabaseColumnDC> Columns { get; set; }

        [DataMember(Name = "rows", EmitDefaultValue = false)]
        public List<List<object>> Rows { get; set; }
    }

    [DataContract(Name = "column", Namespace = "")]
    public class ExternalDatabaseColumnDC
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }
    }
}
