/*
 * Reads, stores and runs lookup rules for one form, where each rule ties form fields and session
 * tokens to columns of an external database table or stored procedure and fills other form fields
 * from the rows it returns. The FormId given to the constructor scopes every query. SaveLookupRule
 * replaces the stored rules with LookupRuleList, first deriving trigger fields in
 * AnalyzeLookupRule. LoadLookupRule and GetLookupList turn stored rules into JSON for the client.
 * PrePopulate, AutoPopulate and GetLookupResult query the external sources through OdbcConnector
 * under an impersonation context that each finally block releases. Each public method opens a new
 * LFFormsEntities into the shared _DB field, and the private helpers rely on that open context.
 */
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Objects;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Transactions;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using WebCommonCtrls;

namespace E_Forms.Classes
{
    [DataContract(Name = "lookup", Namespace = "")]
    public partial class LookupServiceProvider : BaseModel
    {
        /// <summary>
        /// Form whose rules are read and written. The constructor guarantees it is nonzero, and
        /// with EmitDefaultValue false a zero value would be left out of serialized output.
        /// </summary>
        [DataMember(Order = 0, Name = "formId", EmitDefaultValue = false)]
        public int FormId { get; set; }

        /// <summary>
        /// Rules to be saved, filled through the data contract as "lookupRule". AnalyzeLookupRule
        /// and CreateDataInDb iterate it directly, so it has to be set before SaveLookupRule is
        /// called.
        /// </summary>
        [DataMember(Order=1, Name="lookupRule", EmitDefaultValue = false)]
        public List<LookupRule> LookupRuleList { get; set; }

        /// <summary>
        /// Only zero is rejected; negative ids are accepted and simply match no rows.
        /// </summary>
        public LookupServiceProvider(int formId)
        {
            if (formId == 0)
            {
                throw new ArgumentException(FormsResource.Properties.Resources.STR_INVALIDFORMID);
            }

            FormId = formId;
        }

        /// <summary>
        /// Returns a JSON array string of the distinct values in the external column mapped to
        /// fieldId, in ascending database order, for example ["Blue","Red"]. It returns "[]" when
        /// the field has no mapping, when the rule's source is not a table (such as a stored
        /// procedure), or when the column type cannot be used with DISTINCT.
        /// </summary>
        public string PrePopulate(int fieldId)
        {
            // Both handles start empty so the finally block can run even when no connection was
            // opened.
            WindowsImpersonationContext ImpersonateUser = null;
            IntPtr phToken = IntPtr.Zero;
            try
            {
                // Assigns the shared _DB field, which is disposed when this block ends.
                using (_DB = new LFFormsEntities())
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append("[");

                    // FirstOrDefault takes only the first mapping when the field appears in
                    // several rules.
                    var fcmEntity = _DB.cf_field_column_mapping.FirstOrDefault(fcm => fcm.form_id == this.FormId && fcm.field_id == fieldId);
                    if (fcmEntity != null)
                    {
                        // Only table-backed sources are handled here; any other source leaves the
                        // array empty.
                        if (fcmEntity.cf_lookup_rules.cf_external_datasources is cf_external_dbtables)
                        {
                            // Get database connection
                            var dataTableEntity = fcmEntity.cf_lookup_rules.cf_external_datasources as cf_external_dbtables;
                            var DbEntity = dataTableEntity.cf_external_databases;

                            // The stored integer is cast straight to the connector's enum, so it
                            // must hold one of that enum's values.
                            var databaseType = (OdbcConnector.DataBaseType)DbEntity.database_type;

                            // The connection call hands back the impersonation context and token
                            // through out parameters, and the finally block undoes and closes
                            // them.
                            OdbcConnector odbcConnect = OdbcConnector.GetODBCConnection(out ImpersonateUser, out phToken, databaseType,
                                                                            DbEntity.sql_server, DbEntity.sql_database,
                                                                            DbEntity.user_account, LFEncryptionProvider.Decrypt(DbEntity.password));

                            // Comes back lowercase, or as an empty string when the catalog has no
                            // matching row, and an empty string is not in either exclusion list.
                            string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, fcmEntity.external_datasource_column, databaseType);

                            // Starts true, so a database type other than Sql or Oracle skips the
                            // type check below.
                            bool needDistinct = true;

                            // No DISTINCT keyword type
                            switch (databaseType)
                            {
                                case OdbcConnector.DataBaseType.Sql:
                                    // For SQL Server, text, ntext and image columns are skipped
                                    // entirely and the method returns "[]".
                                    needDistinct = !MSSqlNoDistinctType.Contains(columnType);
                                    break;

                                case OdbcConnector.DataBaseType.Oracle:
                                    needDistinct = !OracleNoDistinctType.Contains(columnType);
                                    break;
                            }

                            if (needDistinct)
                            {
                                string selectColumnStatement = string.Empty;
                                switch (databaseType)
                                {
                                    case OdbcConnector.DataBaseType.Sql:
                                        // SQL Server identifiers are wrapped in brackets. The
                                        // Oracle form below leaves them bare.
                                        selectColumnStatement = "SELECT DISTINCT [" + fcmEntity.external_datasource_column + "] FROM ["
                                                                    + dataTableEntity.table_name + "] ORDER BY [" + fcmEntity.external_datasource_column + "] ASC";
                                        break;
                                    case OdbcConnector.DataBaseType.Oracle:
                                        selectColumnStatement = "SELECT DISTINCT " + fcmEntity.external_datasource_column + " FROM "
                                                                    + dataTableEntity.table_name + " ORDER BY " + fcmEntity.external_datasource_column + " ASC";
                                        break;
                                }
                                DataTable returnedTable = odbcConnect.GetTable(selectColumnStatement);
                                foreach (DataRow row in returnedTable.Rows)
                                {
                                    // A null cell becomes an empty string. Each value is trimmed,
                                    // escaped for JavaScript, quoted and followed by a comma.
                                    stringBuilder.Append("\"" + HttpUtility.JavaScriptStringEncode((row[0] ?? string.Empty).ToString().Trim()) + "\",");
                                }
                                // Removes the trailing comma, so ["A","B", becomes ["A","B" before
                                // the closing bracket is added. With no rows the builder still
                                // holds only "[", which gives "[]".
                                if (returnedTable.Rows.Count > 0)
                                {
                                    stringBuilder.Length--;
                                }
                            }
                        }
                    }

                    stringBuilder.Append("]");

                    return stringBuilder.ToString();
                }
            }
            finally
            {
                // Undo runs only if impersonation began, but CloseHandle always runs, including on
                // IntPtr.Zero.
                if (ImpersonateUser != null)
                {
                    ImpersonateUser.Undo();
                }
                WindowsImpersonation.CloseHandle(phToken);
            }
        }

        /// <summary>
        /// Runs two passes with an empty value dictionary, so only session token values and empty
        /// parent values are used. The first pass takes rules that have a trigger token on this
        /// form. The second takes rules whose field mappings all belong to this form and include no
        /// parent field, meaning nothing on the form feeds them. First-pass results come first, and
        /// a rule matching both conditions is queried in both passes.
        /// </summary>
        public List<FieldPopulation> AutoPopulate()
        {
            Dictionary<string, string> lookups = new Dictionary<string, string>();

            // Both passes are limited to data sources linked to the form's business process.
            int Bpid = cf_business_processes.GetBusinessProcessByFormId(Infrastructure.FormsAppContext.Current, FormId).bp_id;

            List<FieldPopulation> result = InternalGetLookupResult(lup => lup.cf_lookup_tokens.Any(t => t.form_id == this.FormId && t.is_trigger == 1 && lup.cf_external_datasources.cf_business_processes.Any(bp => bp.bp_id == Bpid)), lookups);
            result.AddRange(InternalGetLookupResult(r => r.cf_field_column_mapping.Any() && r.cf_external_datasources.cf_business_processes.Any(bp => bp.bp_id == Bpid) && r.cf_field_column_mapping.All(t => t.form_id == FormId && !(t is cf_lookup_parent_fields)), lookups));
            return result;
        }

        /// <summary>
        /// Runs one rule by id. The keys in lookups are field ids written as strings, or token type
        /// characters. InternalGetLookupResult trims the values in this caller-owned dictionary in
        /// place.
        /// </summary>
        public List<FieldPopulation> GetLookupResult(int ruleId, Dictionary<string, string> lookups)
        {
            int Bpid = cf_business_processes.GetBusinessProcessByFormId(Infrastructure.FormsAppContext.Current, FormId).bp_id;
            return InternalGetLookupResult(lup => lup.lookup_rule_id == ruleId && lup.cf_external_datasources.cf_business_processes.Any(bp => bp.bp_id == Bpid), lookups);
        }

        /// <summary>
        /// Emits a script element that declares lookupFields as a JSON array with one entry per
        /// rule having parent fields on this form. FieldPassed lists every parent field and
        /// TriggerField only those flagged IsTrigger. Rules without parent fields are left out.
        /// </summary>
        public MvcHtmlString LoadLookupRule()
        {
            using (_DB = new LFFormsEntities())
            {
                List<LookupRule> rulelist = new List<LookupRule>();
                // Grouping by rule id gives one LookupRule per rule.
                var groupedFields = _DB.cf_lookup_parent_fields.Where(p => p.form_id == this.FormId).GroupBy(p => p.lookup_rule_id);
                List<cf_lookup_tokens> tokens = _DB.cf_lookup_tokens.Where(p => p.form_id == this.FormId).ToList();

                foreach (var group in groupedFields)
                {
                    LookupRule r = new LookupRule();
                    r.LookupRuleId = group.Key;

                    foreach (cf_lookup_parent_fields p in group)
                    {
                        if (p.IsTrigger)
                        {
                            r.TriggerField.Add(p.parent_field);
                        }
                        r.FieldPassed.Add(p.parent_field);
                    }
                    rulelist.Add(r);
                }

                // The serializer writes to the stream, so its position is reset to 0 before the
                // text is read back and wrapped.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<LookupRule>));
                MemoryStream stream = new MemoryStream();
                ser.WriteObject(stream, rulelist);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    return MvcHtmlString.Create("<script>var lookupFields = " + streamReader.ReadToEnd() + ";</script>");
                }
            }
        }

        /// <summary>
        /// Replaces every stored rule of this form with LookupRuleList. If anything throws before
        /// Complete, the TransactionScope rolls back both SaveChanges calls, so the old rules stay
        /// in place.
        /// </summary>
        public void SaveLookupRule()
        {
            using (_DB = new LFFormsEntities())
            {
                using (TransactionScope transation = new TransactionScope())
                {
                    // Perform delete first to remove existing records from the
                    // database tables before saving the new info
                    DeleteDataInDb();
                    // Flushes the deletions before new rows are staged, so the two sets of changes
                    // go to the database as separate batches inside the same transaction.
                    _DB.SaveChanges();

                    CreateDataInDb();
                    _DB.SaveChanges();

                    transation.Complete();
                }
            }
        }

        /// <summary>
        /// Builds the editor's data as one JSON object with four arrays. "lookups" holds the form's
        /// rules, "fields" holds the form fields usable in rules, "tokens" holds the session tokens
        /// the substituter supports, and "dataSources" holds the external databases linked to the
        /// form's business process.
        /// </summary>
        public string GetLookupList()
        {
            List<LookupRule> rulelist = new List<LookupRule>();
            List<Field> fieldList = new List<Field>();
            List<DataSource> datasourceList = new List<DataSource>();
            using (_DB = new LFFormsEntities())
            {
                // Sorts the form's mappings by position and groups them by their rule entity, so
                // each rule with at least one field mapping becomes one LookupRule.
                var groupedFields = (_DB.cf_field_column_mapping.Where(fcm => fcm.form_id == this.FormId)).OrderBy(i => i.position).GroupBy(fcm => fcm.cf_lookup_rules).ToList();

                // Loaded once for the form and filtered per rule inside the loop.
                List<cf_lookup_tokens> tokens = _DB.cf_lookup_tokens.Where(t => t.form_id == this.FormId).ToList();


                foreach (var group in groupedFields)
                {
                    LookupRule r = new LookupRule();
                    var lookupRuleEntity = group.Key;
                    var externalDataSourceEntity = lookupRuleEntity.cf_external_datasources;

                    r.LookupRuleId = lookupRuleEntity.lookup_rule_id;
                    r.DataSourceId = externalDataSourceEntity.datasource_id;
                    r.Position = lookupRuleEntity.position;

                    // Table source: DbProfile is the database id, DbTable the table name, and
                    // DsType is 1.
                    if (externalDataSourceEntity is cf_external_dbtables)
                    {
                        var dataTableEntity = externalDataSourceEntity as cf_external_dbtables;
                        r.DbProfile = dataTableEntity.database_id;
                        r.DbTable = dataTableEntity.table_name;
                        r.DataSourceType = dataTableEntity.datasource_type;
                        r.DsType = (int)SourceType.DataBase;

                        var DbEntity = dataTableEntity.cf_external_databases;

                        // DsType was set to DataBase just above, so the first format applies,
                        // giving "server database (user)".
                        r.Name = r.DsType == (int)SourceType.DataBase ? string.Format("{0} {1} ({2})", DbEntity.sql_server, DbEntity.sql_database, DbEntity.user_account) :
                            string.Format("{0} ({1})", DbEntity.sql_server, DbEntity.user_account);
                    }
                    else if (externalDataSourceEntity is cf_external_stored_procedures)
                    {
                        // Stored procedure source: DbTable holds the procedure name and DsType is
                        // 8.
                        var storedProcedureEntity = (cf_external_stored_procedures)externalDataSourceEntity;

                        r.DbProfile = storedProcedureEntity.database_id;
                        r.DbTable = storedProcedureEntity.stored_procedure_name;
                        r.DataSourceType = storedProcedureEntity.datasource_type;
                        r.DsType = (int)SourceType.StoredProcedure;
                        var DbEntity = storedProcedureEntity.cf_external_databases;

                        // DsType is StoredProcedure here, so the second format applies, giving
                        // "server (user)".
                        r.Name = r.DsType == (int)SourceType.DataBase ? string.Format("{0} {1} ({2})", DbEntity.sql_server, DbEntity.sql_database, DbEntity.user_account) :
                            string.Format("{0} ({1})", DbEntity.sql_server, DbEntity.user_account);
                    }

                    // Sorts again within the group so FieldPassed, FieldPopulated and
                    // ColumnMatches follow mapping position.
                    var fcmEntities = group.OrderBy(i =>
                    {
                        return i.position;
                    }).ToList();
                    // Parent mappings give the passed fields and populated mappings give the
                    // filled fields, each as form field ids.
                    r.FieldPassed = fcmEntities.OfType<cf_lookup_parent_fields>().Select(pf => pf.parent_field).ToList();
                    r.FieldPopulated = fcmEntities.OfType<cf_lookup_populated_fields>().Select(cf => cf.field_populated).ToList();

                    // Parent mappings yield matches that carry FieldId, and tokens yield matches
                    // that carry Token. This is the same split that CreateDataInDb uses when it
                    // saves a rule back.
                    foreach (cf_field_column_mapping fcmEntity in fcmEntities.OfType<cf_lookup_parent_fields>())
                    {
                        r.ColumnMatches.Add(new LookupColumnMatches() { Column = fcmEntity.external_datasource_column, FieldId = fcmEntity.field_id, Pos = fcmEntity.position });
                    }

                    foreach (cf_lookup_tokens token in tokens.Where(token => token.lookup_rule_id == lookupRuleEntity.lookup_rule_id))
                    {
                        r.ColumnMatches.Add(new LookupColumnMatches() { Column = token.external_datasource_column, Token = token.token_type, Pos = token.position });
                    }

                    // Holds both parent and populated mappings. On save,
                    // GetColumnMappedToFormField looks columns up in this list by field id.
                    foreach (var fcmEntity in fcmEntities)
                    {
                        r.FieldColumnMapping.Add(new FieldColumnMapping()
                        {
                            FieldId = fcmEntity.field_id,
                            Column = fcmEntity.external_datasource_column
                        });
                    }

                    rulelist.Add(r);
                }

                // Rules saved only as an "S" token have no field mappings, so the grouping above
                // misses them. CreateDataInDb writes such a token for rules with no column matches
                // and no populated fields. Only stored-procedure sources get their database
                // details filled in here.
                foreach (cf_lookup_tokens token in _DB.cf_lookup_tokens.Where(t => t.form_id == this.FormId && t.token_type == "S").ToList())
                {
                    LookupRule r = new LookupRule();
                    var lookupRuleEntity = token.cf_lookup_rules;
                    var externalDataSourceEntity = lookupRuleEntity.cf_external_datasources;

                    r.LookupRuleId = lookupRuleEntity.lookup_rule_id;
                    r.DataSourceId = externalDataSourceEntity.datasource_id;
                    r.Position = lookupRuleEntity.position;

                    if (externalDataSourceEntity is cf_external_stored_procedures)
                    {
                        var storedProcedureEntity = (cf_external_stored_procedures)externalDataSourceEntity;

                        r.DbProfile = storedProcedureEntity.database_id;
                        r.DbTable = storedProcedureEntity.stored_procedure_name;
                        r.DataSourceType = storedProcedureEntity.datasource_type;
                        r.DsType = (int)SourceType.StoredProcedure;
                        var DbEntity = storedProcedureEntity.cf_external_databases;

                        r.Name = r.DsType == (int)SourceType.DataBase ? string.Format("{0} {1} ({2})", DbEntity.sql_server, DbEntity.sql_database, DbEntity.user_account) :
                            string.Format("{0} ({1})", DbEntity.sql_server, DbEntity.user_account);
                    }

                    rulelist.Add(r);
                }



                // Get form column names
                var formEntity = _DB.cf_forms.Where(f => f.form_id == FormId).SingleOrDefault();

                if (formEntity != null)
                {
                    // Drops layout and composite types listed in ExcludeFieldType and orders the
                    // rest by form position.
                    var fieldEntities = from i in formEntity.cf_fields
                                        where !ExcludeFieldType.Contains(i.type)
                                        orderby i.position
                                        select i;

                    foreach (var fieldEntity in fieldEntities.ToList())
                    {
                        LookupServiceProvider.Field field = new LookupServiceProvider.Field() { FieldId = fieldEntity.field_id, Label = fieldEntity.label, Type = fieldEntity.type };
                        // A field with a blank label falls back to its dataset attribute name in
                        // parentheses, for example "(Amount)".
                        if (string.IsNullOrEmpty(field.Label) && fieldEntity.cf_bp_dataset != null)
                        {
                            string attributeName = fieldEntity.cf_bp_dataset.attribute_name;
                            if (!string.IsNullOrEmpty(attributeName))
                            {
                                field.Label = "(" + attributeName + ")";
                            }
                        }

                        fieldList.Add(field);
                    }

                    // Get data source        
                    var bpProcessEntity = formEntity.cf_bp_processes.FirstOrDefault();
                    if (bpProcessEntity != null)
                    {
                        var bpEntity = bpProcessEntity.cf_business_processes;
                        if (bpEntity != null)
                        {
                            // Get databases with lookup enabled
                            var pool = from db in this._DB.cf_external_databases
                                       where db.cf_external_dbtables.Any(dt => dt.cf_business_processes.Any(b => b.bp_id == bpEntity.bp_id))
                                       || db.cf_external_stored_procedures.Any(ds => ds.cf_business_processes.Any(b => b.bp_id == bpEntity.bp_id))
                                       select new
                                       {
                                           db,
                                           sc = db.cf_external_stored_procedures.Count > 0,
                                           tc = db.cf_external_dbtables.Count > 0
                                       };

                            foreach (var item in pool.ToList())
                            {
                                // database_type 1 or 8 gives "server database (user)", and any
                                // other value gives "server (user)".
                                datasourceList.Add(new DataSource()
                                {
                                    DBId = item.db.database_id,
                                    Name = item.db.database_type == (int)SourceType.DataBase || item.db.database_type == (int)SourceType.StoredProcedure ? string.Format("{0} {1} ({2})", item.db.sql_server, item.db.sql_database, item.db.user_account) :
                                string.Format("{0} ({1})", item.db.sql_server, item.db.user_account),
                                    Types = (item.sc ? (int)SourceType.StoredProcedure : 0) | (item.tc ? (int)SourceType.DataBase : 0)
                                });
                            }

                            // Sorts data sources by display name for the editor list.
                            datasourceList = datasourceList.OrderBy(i =>
                            {
                                return i.Name;
                            }).ToList();
                        }
                    }
                }
            }

            List<LookupTokenDefinition> supportedTokensList = new List<LookupTokenDefinition>();
            var tokenSubstituter = TokenSubstitutionFactory.GetHttpSessionTokenSubstituter();
            foreach (var token in tokenSubstituter.GetSupportedTokens())
            {
                // Type is the token enum's character as a one-character string, the same key form
                // that InternalGetLookupResult looks up in its lookups dictionary.
                supportedTokensList.Add(new LookupTokenDefinition { Label = tokenSubstituter.GetLabel(token), Type = Convert.ToString((char)token) });
            }

            // Sort the list by position
            rulelist = rulelist.OrderBy(i =>
            {
                return i.Position;
            }).ToList();
            // Serialize rulelist
            List<string> items = new List<string>();

            //---------- lookups ---------------------------------
            string lookupjson = string.Empty;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<LookupRule>));
            using (MemoryStream stream = new MemoryStream())
            {
                ser.WriteObject(stream, rulelist);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    lookupjson = streamReader.ReadToEnd();
                }
            }
            // Wraps the serializer output as a named property, for example "lookups":[...], ready
            // to be joined into one object.
            items.Add(string.IsNullOrEmpty(lookupjson) ? "\"lookups\":[]" : string.Format("\"lookups\":{0}", lookupjson));

            //--------- field----------------
            string fieldjson = string.Empty;
            ser = new DataContractJsonSerializer(typeof(List<Field>));
            using (MemoryStream stream = new MemoryStream())
            {
                ser.WriteObject(stream, fieldList);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    fieldjson = streamReader.ReadToEnd();
                }
            }
            items.Add(string.IsNullOrEmpty(fieldjson) ? "\"fields\":[]" : string.Format("\"fields\":{0}", fieldjson));

            // --------- integretion tokens -------------------
            string tokenjson = string.Empty;
            ser = new DataContractJsonSerializer(typeof(List<LookupTokenDefinition>));
            using (MemoryStream stream = new MemoryStream())
            {
                ser.WriteObject(stream, supportedTokensList);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    tokenjson = streamReader.ReadToEnd();
                }
            }
            items.Add(string.IsNullOrEmpty(tokenjson) ? "\"tokens\":[]" : string.Format("\"tokens\":{0}", tokenjson));

            // --------- database list -------------------

            string datasourcejson = string.Empty;
            ser = new DataContractJsonSerializer(typeof(List<DataSource>));
            using (MemoryStream stream = new MemoryStream())
            {
                ser.WriteObject(stream, datasourceList);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    datasourcejson = streamReader.ReadToEnd();
                }
            }
            items.Add(string.IsNullOrEmpty(tokenjson) ? "\"dataSources\":[]" : string.Format("\"dataSources\":{0}", datasourcejson));

            // Doubled braces are literal braces in the format string, so the result is
            // {"lookups":[...],"fields":[...],"tokens":[...],"dataSources":[...]}.
            return string.Format("{{{0}}}", string.Join(",", items));
        }

        /// <summary>
        /// Looks up a column's data type in the catalog, passing the table and column names as
        /// query parameters. SQL Server reads INFORMATION_SCHEMA.COLUMNS with ? placeholders, and
        /// Oracle reads USER_TAB_COLUMNS, which covers the connected user's own tables, with :1 and
        /// :2. Returns the first row's type in lowercase, for example "NVARCHAR" becomes
        /// "nvarchar", or an empty string when no row is found.
        /// </summary>
        private string GetColumnType(OdbcConnector odbcConnect, string tableName, string columnName, OdbcConnector.DataBaseType databaseType)
        {
            string sql = string.Empty;

            string[] parameters = new string[] { tableName, columnName };

            switch (databaseType)
            {
                case OdbcConnector.DataBaseType.Sql:
                    sql = "SELECT DATA_TYPE as type FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = ? AND COLUMN_NAME = ?";
                    break;
                case OdbcConnector.DataBaseType.Oracle:
                    sql = "SELECT DATA_TYPE AS type FROM USER_TAB_COLUMNS WHERE TABLE_NAME = :1 AND COLUMN_NAME = :2";
                    break;
            }

            var resultTable = odbcConnect.GetTable(sql, parameters);
            if (resultTable.Rows.Count > 0)
            {
                DataRow row = resultTable.Rows[0];
                // A DBNull cell is not null in C#, so it passes this check and its ToString gives
                // an empty string.
                if (row["type"] != null)
                {
                    return row["type"].ToString().ToLower();
                }
            }

            return string.Empty;
        }

        private string GetParameterType(OdbcConnector odbcConnect, string storedProcedureName, string parameterName)
        {
            string sql = "SELECT DATA_TYPE as type FROM INFORMATION_SCHEMA.PARAMETERS where SPECIFIC_NAME = ? AND PARAMETER_NAME = ?";

            string[] parameters = new string[] { storedProcedureName, "@" + parameterName };

            var resultTable = odbcConnect.GetTable(sql, parameters);
            if (resultTable.Rows.Count > 0)
            {
                DataRow row = resultTable.Rows[0];
                if (row["type"] != null)
                {
                    return row["type"].ToString().ToLower();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs every rule matching ruleCondition in ascending rule id order. For each rule it
        /// opens a connection, builds a parameterized SELECT for a table or an argument list for a
        /// stored procedure, and gathers distinct formatted values per populated field. It adds one
        /// FieldPopulation per populated mapping, in mapping order. Values in lookups are keyed by
        /// field id string for parent fields and by token character for tokens.
        /// </summary>
        private List<FieldPopulation> InternalGetLookupResult(Expression<Func<cf_lookup_rules, bool>> ruleCondition, Dictionary<string, string> lookups)
        {
            // Format all the lookup token values
            if (lookups != null)
            {
                // Iterates over a copy of the keys because assigning through the indexer while
                // enumerating Keys would throw. Null or empty values become empty strings and the
                // rest are trimmed.
                foreach (string key in lookups.Keys.ToArray())
                {
                    lookups[key] = string.IsNullOrEmpty(lookups[key]) ? string.Empty : lookups[key].Trim();
                }
            }

            List<FieldPopulation> result = new List<FieldPopulation>();

            // Get lookup rules
            using (_DB = new LFFormsEntities())
            {
                // Supplies session values for tokens the caller did not provide.
                ITokenSubstitutionContext tokenSubstituter = TokenSubstitutionFactory.GetHttpSessionTokenSubstituter();
                List<LookupTokenType> supportedTokensList = tokenSubstituter.GetSupportedTokens();

                // The Include calls load the data source, mappings and tokens together with each
                // rule, and those are read for every rule below.
                foreach (cf_lookup_rules lookupRuleEntity in _DB.cf_lookup_rules.Include("cf_external_datasources").Include("cf_field_column_mapping").Include("cf_lookup_tokens").Where(ruleCondition).OrderBy(r => r.lookup_rule_id))
                {
                    // Impersonation is scoped per rule. Each iteration's finally block releases
                    // its context before the next rule connects.
                    WindowsImpersonationContext ImpersonateUser = null;
                    IntPtr phToken = IntPtr.Zero;
                    try
                    {
                        DataTable resultTable = null;

                        if (lookupRuleEntity.cf_external_datasources is cf_external_dbtables)
                        {
                            // Get database connection
                            var dataTableEntity = lookupRuleEntity.cf_external_datasources as cf_external_dbtables;
                            var DbEntity = dataTableEntity.cf_external_databases;

                            var databaseType = (OdbcConnector.DataBaseType)DbEntity.database_type;
                            OdbcConnector odbcConnect = OdbcConnector.GetODBCConnection(out ImpersonateUser, out phToken, databaseType,
                                                                            DbEntity.sql_server, DbEntity.sql_database,
                                                                            DbEntity.user_account, LFEncryptionProvider.Decrypt(DbEntity.password));

                            // The populated mappings' columns form the SELECT list.
                            List<cf_field_column_mapping> fieldToPopulateList = lookupRuleEntity.cf_field_column_mapping.Where(i => i is cf_lookup_populated_fields).ToList();

                            bool noDistinctType = false;
                            // The type check runs only for a single populated column. With several
                            // columns DISTINCT is always used. A single text column, for example,
                            // gives a plain SELECT with no ORDER BY.
                            if (fieldToPopulateList.Count == 1)
                            {
                                string fieldToPopulate = fieldToPopulateList[0].external_datasource_column;

                                string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, fieldToPopulate, databaseType);

                                // No DISTINCT keyword type
                                switch (databaseType)
                                {
                                    case OdbcConnector.DataBaseType.Sql:
                                        noDistinctType = MSSqlNoDistinctType.Contains(columnType);
                                        break;

                                    case OdbcConnector.DataBaseType.Oracle:
                                        noDistinctType = OracleNoDistinctType.Contains(columnType);
                                        break;
                                }
                            }

                            string selectStmt = noDistinctType ? "SELECT " : "SELECT DISTINCT ";
                            string selectStatement = string.Empty;
                            List<string> parameters = new List<string>();

                            switch (databaseType)
                            {
                                case OdbcConnector.DataBaseType.Sql:
                                    // With populated columns City and Zip on table Addr, the join
                                    // and replace produce SELECT DISTINCT [City],[Zip] FROM
                                    // [Addr].
                                    StringBuilder selectStatementBuilder = new StringBuilder(256);
                                    // Do not use INTO keyword, if user has no permisison to create table, dbo.##TempTable(-1)" will return
                                    selectStatementBuilder.Append(selectStmt + "[" +
                                        string.Join(",", fieldToPopulateList.Select(i => i.external_datasource_column).ToList()).Replace(",", "],[") +
                                            "] FROM [" + dataTableEntity.table_name + "]");

                                    // Becomes true once the first condition is written, so every
                                    // later condition is joined with AND instead of WHERE.
                                    bool isFirstParameter = false;
                                    foreach (var token in lookupRuleEntity.cf_lookup_tokens)
                                    {
                                        LookupTokenType tokenType = (LookupTokenType)Convert.ToChar(token.token_type);
                                        string parameterValue = null;

                                        // 1. If the token value is provided, use it/them
                                        if (lookups.ContainsKey(Convert.ToString((char)tokenType)))
                                        {
                                            parameterValue = lookups[Convert.ToString((char)tokenType)];
                                        }
                                        else
                                        {
                                            // 2. If the token value is not provided and it is supported token, use value from token substituter
                                            if (!supportedTokensList.Contains(tokenType))
                                            {
                                                // 3. This is not supported token
                                                continue;
                                            }
                                            else
                                            {
                                                parameterValue = tokenSubstituter.GetValue(tokenType) as string;
                                            }
                                        }

                                        // The log-on user is lowercased here and the column is
                                        // wrapped in LOWER below, so the match ignores case.
                                        if (tokenType == LookupTokenType.LogOnUser)
                                        {
                                            parameterValue = parameterValue.ToLower();
                                        }

                                        // If the parameter value is null or empty, Microsoft SQL Sever JDBC does not allow this comparison, just ignore this where clause
                                        if (string.IsNullOrEmpty(parameterValue))
                                        {
                                            // Only numeric and decimal columns drop the condition
                                            // when the value is empty. Other types compare against
                                            // the empty string.
                                            string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, token.external_datasource_column, databaseType);
                                            if (MSSqlCannotCompareToEmpty.Contains(columnType))
                                            {
                                                continue;
                                            }
                                        }

                                        // Values are added in the same order as the positional ?
                                        // placeholders, so the list order must match the text
                                        // built below.
                                        parameters.Add(parameterValue);

                                        selectStatementBuilder.Append(isFirstParameter ? " AND " : " WHERE ");

                                        if (tokenType == LookupTokenType.LogOnUser)
                                        {
                                            selectStatementBuilder.Append("LOWER([" + token.external_datasource_column + "])=?");
                                        }
                                        else
                                        {
                                            selectStatementBuilder.Append("[" + token.external_datasource_column + "]=?");
                                        }

                                        isFirstParameter = true;
                                    }

                                    // Populate parent fields
                                    foreach (var fieldColumnMap in lookupRuleEntity.cf_field_column_mapping.Where(fcm => fcm is cf_lookup_parent_fields))
                                    {
                                        var fieldId = Convert.ToString(fieldColumnMap.field_id);
                                        string fieldValue = "";
                                        if (lookups.ContainsKey(fieldId))
                                        {
                                            fieldValue = lookups[fieldId];
                                        }

                                        // If the parameter value is null or empty, Microsoft SQL Sever JDBC does not allow this comparison, just ignore this where clause
                                        if (string.IsNullOrEmpty(fieldValue))
                                        {
                                            string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, fieldColumnMap.external_datasource_column, databaseType);
                                            if (MSSqlCannotCompareToEmpty.Contains(columnType))
                                            {
                                                continue;
                                            }
                                        }

                                        parameters.Add(fieldValue);
                                        selectStatementBuilder.Append(isFirstParameter ? " AND " : " WHERE ");
                                        selectStatementBuilder.Append("[" + fieldColumnMap.external_datasource_column + "]=?");
                                        isFirstParameter = true;
                                    }

                                    // Applies only to a single populated column queried with
                                    // DISTINCT, giving for example SELECT DISTINCT [City] FROM
                                    // [Addr] WHERE LOWER([User])=? AND [State]=? ORDER BY [City]
                                    // ASC.
                                    if (fieldToPopulateList.Count == 1 && !noDistinctType)
                                    {
                                        selectStatementBuilder.Append(" ORDER BY [" + fieldToPopulateList[0].external_datasource_column + "] ASC");
                                    }
                                    selectStatement = selectStatementBuilder.ToString();
                                    break;
                                case OdbcConnector.DataBaseType.Oracle:
                                    // Oracle branch: identifiers stay bare and placeholders are
                                    // numbered :1, :2 and so on through parameterGroupNumber,
                                    // which advances once per condition. Unlike the SQL Server
                                    // branch, empty values are not skipped, so every resolved
                                    // token and parent field adds a condition.
                                    StringBuilder sqlStatementBuilder = new StringBuilder(128);
                                    sqlStatementBuilder.Append(selectStmt + string.Join(",", fieldToPopulateList.Select(i => i.external_datasource_column).ToList())
                                                                        + " FROM " + dataTableEntity.table_name);

                                    bool wasWhereClauseAdded = false;
                                    int parameterGroupNumber = 1;

                                    foreach (var token in lookupRuleEntity.cf_lookup_tokens)
                                    {
                                        LookupTokenType tokenType = (LookupTokenType)Convert.ToChar(token.token_type);
                                        string parameterValue = null;

                                        // 1. If the token value is provided, use it/them
                                        if (lookups.ContainsKey(Convert.ToString((char)tokenType)))
                                        {
                                            parameterValue = lookups[Convert.ToString((char)tokenType)];
                                        }
                                        else
                                        {
                                            // 2. If the token value is not provided and it is supported token, use value from token substituter
                                            if (!supportedTokensList.Contains(tokenType))
                                            {
                                                // 3. This is not supported token
                                                continue;
                                            }
                                            else
                                            {
                                                parameterValue = tokenSubstituter.GetValue(tokenType) as string;
                                            }
                                        }

                                        if (tokenType == LookupTokenType.LogOnUser)
                                        {
                                            parameterValue = parameterValue.ToLower();
                                        }

                                        // Convert date string to standard date string
                                        string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, token.external_datasource_column, databaseType);

                                        // A date column gets its value rewritten as yyyy-MM-dd and
                                        // is compared through TO_DATE with the matching mask.
                                        if (columnType == "date")
                                        {
                                            parameterValue = GetStandardDateString(parameterValue);
                                        }

                                        parameters.Add(parameterValue);

                                        sqlStatementBuilder.Append(wasWhereClauseAdded ? " AND " : " WHERE ");

                                        string parameterStr = (columnType == "date") ? "=TO_DATE(:" + parameterGroupNumber.ToString() + ", 'YYYY-MM-DD')" : "=:" + parameterGroupNumber.ToString();

                                        if (tokenType == LookupTokenType.LogOnUser)
                                        {
                                            sqlStatementBuilder.Append("LOWER(" + token.external_datasource_column + ")" + parameterStr);
                                        }
                                        else
                                        {
                                            sqlStatementBuilder.Append(token.external_datasource_column + parameterStr);
                                        }

                                        parameterGroupNumber++;
                                        wasWhereClauseAdded = true;
                                    }

                                    // Populate parent fields
                                    foreach (var fieldColumnMap in lookupRuleEntity.cf_field_column_mapping.Where(fcm => fcm is cf_lookup_parent_fields))
                                    {
                                        var fieldId = Convert.ToString(fieldColumnMap.field_id);
                                        string parameterValue = "";
                                        if (lookups.ContainsKey(fieldId))
                                        {
                                            parameterValue = lookups[fieldId];
                                        }

                                        // Convert date string to standard date string
                                        string columnType = GetColumnType(odbcConnect, dataTableEntity.table_name, fieldColumnMap.external_datasource_column, databaseType);

                                        // A date form field is parsed with its own configured
                                        // format. Otherwise a date column falls back to the
                                        // general culture pattern.
                                        if (fieldColumnMap.cf_fields.type == "date")
                                        {
                                            parameterValue = GetStandardDateString(parameterValue, fieldColumnMap.cf_fields.format);
                                        }
                                        else if (columnType == "date")
                                        {
                                            parameterValue = GetStandardDateString(parameterValue);
                                        }

                                        parameters.Add(parameterValue);

                                        sqlStatementBuilder.Append(wasWhereClauseAdded ? " AND " : " WHERE ");

                                        if (fieldColumnMap.cf_fields.type == "date" || columnType == "date")
                                        {
                                            sqlStatementBuilder.Append(fieldColumnMap.external_datasource_column + "=TO_DATE(:" + parameterGroupNumber.ToString() + ", 'YYYY-MM-DD')");
                                        }
                                        else
                                        {
                                            sqlStatementBuilder.Append(fieldColumnMap.external_datasource_column + "=:" + parameterGroupNumber.ToString());
                                        }

                                        parameterGroupNumber++;
                                        wasWhereClauseAdded = true;
                                    }

                                    if (fieldToPopulateList.Count == 1 && !noDistinctType)
                                    {
                                        sqlStatementBuilder.Append(" ORDER BY " + fieldToPopulateList[0].external_datasource_column + " ASC");
                                    }

                                    selectStatement = sqlStatementBuilder.ToString();
                                    break;
                            }

                            // The parameter list order matches the placeholders written above.
                            resultTable = odbcConnect.GetTable(selectStatement, parameters);
                        }
                        else if (lookupRuleEntity.cf_external_datasources is cf_external_stored_procedures)
                        {
                            // Get database connection
                            var storedProcedureEntity = lookupRuleEntity.cf_external_datasources as cf_external_stored_procedures;
                            var DbEntity = storedProcedureEntity.cf_external_databases;

                            var databaseType = (OdbcConnector.DataBaseType)DbEntity.database_type;
                            OdbcConnector odbcConnect = OdbcConnector.GetODBCConnection(out ImpersonateUser, out phToken, databaseType,
                                                                            DbEntity.sql_server, DbEntity.sql_database,
                                                                            DbEntity.user_account, LFEncryptionProvider.Decrypt(DbEntity.password));

                            bool cannotCompareToEmptyString = false;
                            List<StoredProcData> parameters = new List<StoredProcData>();

                            foreach (var fieldColumnMap in lookupRuleEntity.cf_field_column_mapping.Where(fcm => fcm is cf_lookup_parent_fields))
                            {
                                var fieldId = Convert.ToString(fieldColumnMap.field_id);
                                string parameterValue = "";
                                if (lookups.ContainsKey(fieldId))
                                {
                                    parameterValue = lookups[fieldId];
                                }

                                // If the parameter value is null or empty, Microsoft SQL Server JDBC does not allow this comparison, because SQL Server has vachar(max) exceptions
                                // and it requires user to use cast function
                                // Example: query convert(varchar(max), NVarcharColumnName) returns an error message: Clause is equal to string constant destination column nvarchar
                                // SOLUTION:
                                //   1. Force the user to change parameter value to non-empty string
                                //   2. Do not query this record set
                                if (string.IsNullOrEmpty(parameterValue))
                                {
                                    // Make sure this is not NULL value
                                    string parameterType = GetParameterType(odbcConnect, storedProcedureEntity.stored_procedure_name, fieldColumnMap.external_datasource_column);

                                    if (MSSqlCannotCompareToEmpty.Contains(parameterType))
                                    {
                                        cannotCompareToEmptyString = true;
                                        // Leaves the parent field loop. The flag then also skips
                                        // the token loop and the procedure call.
                                        break; ;
                                    }
                                }

                                StoredProcData storedProcData = new StoredProcData
                                {
                                    value = parameterValue,
                                    field = fieldColumnMap.cf_fields,
                                    columnname = fieldColumnMap.external_datasource_column,
                                    position = fieldColumnMap.position
                                };
                                parameters.Add(storedProcData);
                            }

                            if (!cannotCompareToEmptyString)
                            {
                                foreach (var token in lookupRuleEntity.cf_lookup_tokens)
                                {
                                    LookupTokenType tokenType = (LookupTokenType)Convert.ToChar(token.token_type);
                                    string parameterValue = null;

                                    // 1. If the token value is provided, use it/them
                                    if (lookups.ContainsKey(Convert.ToString((char)tokenType)))
                                    {
                                        parameterValue = lookups[Convert.ToString((char)tokenType)];
                                    }
                                    else
                                    {
                                        // 2. If the token value is not provided and it is supported token, use value from token substituter
                                        if (!supportedTokensList.Contains(tokenType))
                                        {
                                            // 3. This is not supported token
                                            continue;
                                        }
                                        else
                                        {
                                            parameterValue = tokenSubstituter.GetValue(tokenType) as string;
                                        }
                                    }

                                    // If the parameter value is null or empty, Microsoft SQL Server JDBC does not allow this comparison, because SQL Server has vachar(max) exceptions
                                    // and it requires user to use cast function
                                    // Example: query convert(varchar(max), NVarcharColumnName) returns an error message: Clause is equal to string constant destination column nvarchar
                                    // SOLUTION:
                                    //   1. Force the user to change parameter value to non-empty string
                                    //   2. Do not query this record set
                                    if (string.IsNullOrEmpty(parameterValue))
                                    {
                                        // Make sure this is not NULL value
                                        string parameterType = GetParameterType(odbcConnect, storedProcedureEntity.stored_procedure_name, token.external_datasource_column);

                                        if (MSSqlCannotCompareToEmpty.Contains(parameterType))
                                        {
                                            cannotCompareToEmptyString = true;
                                            break;
                                        }
                                    }

                                    StoredProcData storedProcData = new StoredProcData
                                    {
                                        value = parameterValue,
                                        field = null,
                                        columnname = token.external_datasource_column,
                                        position = token.position
                                    };
                                    parameters.Add(storedProcData);
                                }
                            }

                            if (!cannotCompareToEmptyString)
                            {
                                // Receives every collected argument in the order it was added:
                                // parent fields, then tokens.
                                resultTable = odbcConnect.GetStoredProcedure(storedProcedureEntity.stored_procedure_name, parameters);
                            }
                            else
                            {
                                // An empty table makes each populated field come back as a single
                                // empty string.
                                resultTable = new DataTable();
                            }
                        }

                        // Save populated result in temporary hash table
                        Dictionary<int, List<string>> tmpResult = new Dictionary<int, List<string>>();
                        // Each populated column's cell is formatted and added once per field in
                        // first-seen row order, so cells A, A, B give ["A","B"]. Columns absent
                        // from the result set are skipped.
                        if (resultTable != null && resultTable.Rows.Count > 0)
                        {
                            foreach (DataRow row in resultTable.Rows)
                            {
                                foreach (var fieldColumnMap in lookupRuleEntity.cf_field_column_mapping)
                                {
                                    if (fieldColumnMap is cf_lookup_populated_fields && row.Table.Columns.Contains(fieldColumnMap.external_datasource_column))
                                    {
                                        string sValue = GetFieldValueInString(row[fieldColumnMap.external_datasource_column], fieldColumnMap.cf_fields.type, fieldColumnMap.cf_fields.format);
                                        if (!tmpResult.ContainsKey(fieldColumnMap.field_id))
                                        {
                                            tmpResult[fieldColumnMap.field_id] = new List<string>();
                                        }

                                        if (!tmpResult[fieldColumnMap.field_id].Contains(sValue))
                                        {
                                            tmpResult[fieldColumnMap.field_id].Add(sValue);
                                        }
                                    }
                                }
                            }
                        }

                        // Convert hash table to list
                        foreach (var fieldColumnMap in lookupRuleEntity.cf_field_column_mapping)
                        {
                            if (fieldColumnMap is cf_lookup_populated_fields)
                            {
                                FieldPopulation fieldPopulation = new FieldPopulation()
                                {
                                    FieldId = fieldColumnMap.field_id,
                                    FieldType = fieldColumnMap.cf_fields.type,
                                    FieldValues = tmpResult.ContainsKey(fieldColumnMap.field_id) ? tmpResult[fieldColumnMap.field_id] : new List<string> { "" }
                                };
                                result.Add(fieldPopulation);
                            }
                        }
                    }
                    finally
                    {
                        // Runs for each rule, so one rule's failure still releases its context
                        // before the exception leaves the method.
                        if (ImpersonateUser != null)
                        {
                            ImpersonateUser.Undo();
                        }
                        WindowsImpersonation.CloseHandle(phToken);
                    }
                }
            }

            return result;
        }

        // Delete all lookup data that was saved for this form before
        private void DeleteDataInDb()
        {
            // Delete data from cf_lookup_rules which is associated with the form.
            foreach (cf_lookup_rules lookupRule in _DB.cf_field_column_mapping.Where(fcm => fcm.form_id == FormId).Select(fcm => fcm.cf_lookup_rules).Distinct().ToList())
            {
                // Rules reached through this form's field mappings. Distinct queues each rule
                // entity for removal only once.
                _DB.cf_lookup_rules.Remove(lookupRule);
            }

            // Rules reached through this form's tokens, which also covers rules saved with only an
            // "S" token.
            foreach (cf_lookup_rules lookupRule in _DB.cf_lookup_tokens.Where(lut => lut.form_id == FormId).Select(lut => lut.cf_lookup_rules).ToList())
            {
                _DB.cf_lookup_rules.Remove(lookupRule);
            }

            // Delete data from cf_lookup_tokens.
            foreach (cf_lookup_tokens token in _DB.cf_lookup_tokens.Where(lut => lut.form_id == FormId).ToList())
            {
                // The form's token rows are removed explicitly after their rules.
                _DB.cf_lookup_tokens.Remove(token);
            }
        }

        // Inserting data into the database when the user saved
        // this form's lookups.
        private void CreateDataInDb()
        {
            // Has to run first because it fills TriggerField and AutoTrigger, which the loop below
            // reads.
            AnalyzeLookupRule();
            // We get a list of LookupRules, each represents a lookup rule. e.g
            // (fieldpassed) -> (filedtopopulate, fieldtopopulate)
            // We need to insert this infomation to the corresponding tables.
            // In cf_lookup_rules, for each lookup, it defines which data source is used
            // In cf_field_column_mapping, for each (field to populate, parent field), it defines the column of lookup table that represents this filed.
            // In cf_lookup_populated_fields, it defines which field is being populated.
            // In cf_lookup_parent_fields, it defines which field will trigger the lookup.
            int position = 0;
            // position follows list order and is stored on each rule. GetLookupList later sorts
            // rules by it.
            foreach (LookupRule rule in LookupRuleList)
            {
                // Records the current user's name and the current UTC time, with the kind marked
                // unspecified.
                cf_lookup_rules lookupRule =
                        new cf_lookup_rules()
                        {
                            created_by = HttpContext.Current.User.Identity.Name,
                            date_created = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified),
                            external_datasource_id = rule.DataSourceId,
                            position = position
                        };
                _DB.cf_lookup_rules.Add(lookupRule);

                int i = 0;
                // A match with a positive FieldId becomes a parent field mapping, and otherwise
                // one with a token becomes a token row. A match with neither is not saved, but i
                // still advances.
                foreach (LookupColumnMatches columnMatch in rule.ColumnMatches)
                {
                    if (columnMatch.FieldId > 0)
                    {
                        // Single requires exactly one FieldColumnMapping entry for the field.
                        // Otherwise it throws, which aborts the save and rolls back the
                        // transaction.
                        var externalField = GetColumnMappedToFormField(rule, columnMatch.FieldId);

                        var fcmEntity = CreateNewFieldColumnMappingEntity<cf_lookup_parent_fields>(lookupRule, columnMatch.FieldId, externalField, i);
                        // The client's position replaces the running index that the helper used as
                        // the initial position.
                        fcmEntity.position = columnMatch.Pos;
                        cf_lookup_parent_fields lookupParentField = fcmEntity; lookupParentField.parent_field = columnMatch.FieldId;
                        // TriggerField was filled by AnalyzeLookupRule, so only fields it kept are
                        // flagged.
                        if (rule.TriggerField.Contains(columnMatch.FieldId))
                        {
                            lookupParentField.IsTrigger = true;
                        }
                        _DB.cf_lookup_parent_fields.Add(lookupParentField);
                    }
                    else if (!string.IsNullOrEmpty(columnMatch.Token))
                    {
                        cf_lookup_tokens tokenEntity = new cf_lookup_tokens()
                        {
                            form_id = this.FormId,
                            cf_lookup_rules = lookupRule,
                            token_type = columnMatch.Token,
                            external_datasource_column = columnMatch.Column,
                            is_trigger = Convert.ToInt16(columnMatch.AutoTrigger),
                            position = columnMatch.Pos
                        };
                        _DB.cf_lookup_tokens.Add(tokenEntity);
                    }
                    i++;
                }

                i = 0;
                // Populated fields take positions 0, 1, 2 in list order.
                foreach (int fieldId in rule.FieldPopulated)
                {
                    var externalField = GetColumnMappedToFormField(rule, fieldId);

                    var fcmEntity = CreateNewFieldColumnMappingEntity<cf_lookup_populated_fields>(lookupRule, fieldId, externalField, i);
                    cf_lookup_populated_fields lookupPopulatedField = fcmEntity; lookupPopulatedField.field_populated = fieldId;
                    _DB.cf_lookup_populated_fields.Add(lookupPopulatedField);
                    i++;
                }

                // A rule with no column matches and no populated fields would leave its rule row
                // unreferenced by the form, so a single "S" trigger token at the rule's position
                // links it. GetLookupList and DeleteDataInDb find such rules through that token.
                if (rule.ColumnMatches.Count == 0 && rule.FieldPopulated.Count == 0)
                {
                    cf_lookup_tokens tokenEntity = new cf_lookup_tokens()
                        {
                            form_id = this.FormId,
                            cf_lookup_rules = lookupRule,
                            token_type = "S",
                            external_datasource_column = "",
                            is_trigger = 1,
                            position = position
                        };
                    _DB.cf_lookup_tokens.Add(tokenEntity);
                }

                position++;
            }
        }

        /// <summary>
        /// Chooses trigger fields for each rule. The sort keeps references to the same LookupRule
        /// objects, so changes made here land in LookupRuleList. A rule passing several fields
        /// starts with all of them as triggers and loses those of any smaller subset rule that
        /// fills one of its passed fields. For example, A passes {1,2} and B passes {1} and fills
        /// 2, so A keeps trigger {2}.
        /// </summary>
        private void AnalyzeLookupRule()
        {
            // OrderByDescending lets each rule be compared only with the rules after it, which
            // pass at most as many fields.
            List<LookupRule> sortedRuleList = LookupRuleList.OrderByDescending(l => l.FieldPassed.Count).ToList();
            int ruleNumber = sortedRuleList.Count;

            for (int i = 0; i < ruleNumber; i++)
            {
                int fieldPassedCount = sortedRuleList[i].FieldPassed.Count;

                // Get default TriggerField, it is recommended to be parentFields by default
                if (fieldPassedCount > 1)
                {
                    // Copy FieldPassed to TriggerField, use value not reference
                    sortedRuleList[i].TriggerField = new List<int>(sortedRuleList[i].FieldPassed);
                    for (int j = i + 1; j < ruleNumber; j++)
                    {
                        // Target FieldPassed's number must be less than searching FieldPassed's number
                        // Target FieldPassed must be a subset of searching FieldPassed
                        // Remove any non-intersection between searching ParentFields and target FieldPassed
                        if (fieldPassedCount != sortedRuleList[j].FieldPassed.Count && Contains(sortedRuleList[i].FieldPassed, sortedRuleList[j].FieldPassed))
                        {
                            bool isExcepted = false;
                            foreach (int field in sortedRuleList[j].FieldPopulated)
                            {
                                if (sortedRuleList[i].FieldPassed.Contains(field))
                                {
                                    sortedRuleList[i].TriggerField = sortedRuleList[i].TriggerField.Except(sortedRuleList[j].FieldPassed).ToList();
                                    isExcepted = true;
                                    break;
                                }
                            }

                            // Stop trying to remove trigger field when the trigger field number is 1
                            if (isExcepted && sortedRuleList[i].TriggerField.Count == 1)
                            {
                                break;
                            }

                        }
                    }
                }
                else if (fieldPassedCount == 1)
                {
                    // A single passed field is always its own trigger.
                    sortedRuleList[i].TriggerField = new List<int> { sortedRuleList[i].FieldPassed[0] };
                }
                else
                {
                    // With no passed fields, every column match is marked to auto-trigger, so its
                    // token is saved with is_trigger 1.
                    foreach (LookupColumnMatches columnMatch in sortedRuleList[i].ColumnMatches)
                    {
                        columnMatch.AutoTrigger = true;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the mapping subtype, attaches it to the rule and form, and adds it to the
        /// context's mapping set. The caller receives it to set the subtype's own field and any
        /// later changes.
        /// </summary>
        private T CreateNewFieldColumnMappingEntity<T>(cf_lookup_rules lookupRule, int fieldId, string externalColumn, int position) where T : cf_field_column_mapping, new()
        {
            T fcmEntity = new T()
            {
                cf_lookup_rules = lookupRule,
                form_id = this.FormId,
                field_id = fieldId,
                external_datasource_column = externalColumn,
                position = position
            };
            this._DB.cf_field_column_mapping.Add(fcmEntity);
            return fcmEntity;
        }

        private string GetColumnMappedToFormField(LookupRule lookupRule, int fieldId)
        {
            // Single throws when the field has no column entry or more than one.
            return lookupRule.FieldColumnMapping.Where(fcm => fcm.FieldId == fieldId).Select(fcm => fcm.Column).Single();
        }

        /// <summary>
        /// Returns true when every element of subset also occurs in mainset. Except works on
        /// distinct values, so duplicates are ignored, and an empty subset gives true.
        /// </summary>
        private bool Contains(List<int> mainset, List<int> subset)
        {
            if (subset.Except(mainset).Count() != 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Serialized into the "fields" array of GetLookupList.
        /// </summary>
        [DataContract(Name = "field", Namespace = "")]
        public class Field
        {
            [DataMember(Order = 0, Name = "fieldId")]
            public int FieldId { get; set; }

            [DataMember(Order = 1, Name = "label")]
            public string Label { get; set; }

            [DataMember(Order = 1, Name = "type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Each value is a separate bit, so values can be combined with OR, as DataSource.Types
        /// does.
        /// </summary>
        public enum SourceType
        {
            DataBase = 1,
            WebService = 2,
            ListString = 4,
            StoredProcedure = 8
        }

        /// <summary>
        /// Serialized into the "dataSources" array of GetLookupList.
        /// </summary>
        [DataContract(Name = "dataSource", Namespace = "")]
        public class DataSource
        {
            [DataMember(Order = 0, Name = "dbId")]
            public int DBId { get; set; }

            [DataMember(Order = 1, Name = "name")]
            public string Name { get; set; }

            [DataMember(Order = 1, Name = "types")]
            public int Types { get; set; }
        }

        /// <summary>
        /// These type names are lowercase so they compare directly with the output of GetColumnType
        /// and GetParameterType.
        /// </summary>
        private static string[] MSSqlNoDistinctType = new string[] { "text", "ntext", "image" };
        private static string[] MSSqlCannotCompareToEmpty = new string[] { "numeric", "decimal" };
        private static string[] OracleNoDistinctType = new string[] { "blob", "clob" };
        private static string[] OracleCannotCompareToEmpty = new string[] { "numeric", "decimal" };
        /// <summary>
        /// Field types left out of the "fields" list that GetLookupList builds.
        /// </summary>
        private static string[] ExcludeFieldType = new string[] { "header", "table", "table-end", "collection", "collection-end", "section", "address", "custom", "doc", "radio", "checkbox" };

        /// <summary>
        /// Turns a result cell into display text. Null gives an empty string. A date-typed field
        /// converts DateTime cells directly and parses other cells with the current culture, giving
        /// an empty string when parsing fails (including DBNull), then formats with the field's
        /// configured format. Other types give trimmed text.
        /// </summary>
        private static string GetFieldValueInString(object obj, string type, string format)
        {
            if (obj != null)
            {
                if (type == "date")
                {
                    DateTime dateValue;
                    if (obj.GetType() == typeof(DateTime))
                    {
                        dateValue = (DateTime)obj;
                    }
                    else if (!DateTime.TryParse(obj.ToString(), out dateValue))
                    {
                        return "";
                    }
                    return dateValue.ToString(DateTimeFormatConverter.ConvertDateTimeToCSVersion(format));
                }
                else
                {
                    return obj.ToString().Trim();
                }
            }
            return "";

        }

        /// <summary>
        /// Parses exactly with the field's configured format, converted for .NET, using the
        /// invariant culture, and returns yyyy-MM-dd for Oracle's TO_DATE. Empty input gives an
        /// empty string, and unparseable input is returned unchanged.
        /// </summary>
        private static string GetStandardDateString(string dateString, string format)
        {
            if (string.IsNullOrEmpty(dateString)) return string.Empty;

            DateTime dateValue;
            if (DateTime.TryParseExact(dateString, DateTimeFormatConverter.ConvertDateTimeToCSVersion(format), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue))
            {
                return dateValue.ToString("yyyy-MM-dd");
            }
            else
            {
                return dateString;
            }
        }

        /// <summary>
        /// "G" is the current culture's short date plus long time pattern, so input must match that
        /// culture exactly. A match is rewritten as yyyy-MM-dd, and anything else passes through
        /// unchanged.
        /// </summary>
        private static string GetStandardDateString(string dateString)
        {
            if (string.IsNullOrEmpty(dateString)) return string.Empty;

            // If datetimepicker was not used, dateString (user input) might not in format "MM/dd/yyyy h:mm:ss tt", like "5/17/2012 12:00:00 a"
            DateTime dateValue;
            if (DateTime.TryParseExact(dateString, "G", CultureInfo.CurrentCulture, DateTimeStyles.None, out dateValue))
            {
                return dateValue.ToString("yyyy-MM-dd");
            }
            else
            {
                return dateString;
            }
        }
    }
}
