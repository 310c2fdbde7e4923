/*
 * Manages external database data sources: it tests and registers connections, lists the tables and
 * stored procedures recorded for each one, reads their live columns or input parameters, and
 * checks lookup rules against them. Each live connection comes from
 * OdbcConnector.GetODBCConnection, which hands back an impersonation context and a token that the
 * caller must undo and close in a finally block. RegisterDataSource writes the source record and
 * syncs its table and procedure lists through AppContext, then commits. UpdateLookUpRules combines
 * the list readers and the live column readers to rename mismatched column casing or to disable
 * broken rules. Passwords leave this class only as the DummyLFPassword placeholder, which
 * StoredPasswordFor maps back to the stored password.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using static E_Forms.Classes.OdbcConnector;
using E_Forms.Classes;
using Microsoft.Win32;
using WebCommonCtrls;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Models.ViewModels
{
    public class DataSource : AuthorizationBaseModel
    {
        /// <summary>
        /// Computed once when the type is initialised and sent to pages in place of every real
        /// password; StoredPasswordFor treats an exact match with it as "keep the stored password".
        /// </summary>
        private static string DummyLFPassword = WebCommonCtrls.DataProtection.Encrypt("{E59EDBD5-B871-43C1-A45C-DBC6BDF47BCF}").Substring(0, 8);

#pragma warning disable 1591
        #region constructors

        /// <summary>
        /// Methods that work through AppContext share its pending changes; GetDataSource,
        /// GetStoredProcedures, GetDataSourceColumns and GetDataSourceStoredProc open their own
        /// LFFormsEntities instead, so they only see what has already been saved.
        /// </summary>
        public DataSource(IEntityContext appContext) : base("datasource")
        {
            AppContext = appContext;
        }

        #endregion constructors
#pragma warning restore 1591


#pragma warning disable 1591
        #region methods

        /// <summary>
        /// Returns the id and name of each business process of the tenant whose is_deleted flag is
        /// not 1; an unknown tenant gives an empty list, not null.
        /// </summary>
        public List<DataSourceBp> GetBPList(int tenantId)
        {
            List<DataSourceBp> JsonRetData = new List<DataSourceBp>();
            // ToList runs the query once before the loop, so the projection below works on
            // materialised entities.
            foreach (var bp in EntityModelHelper.GetEntityContext(AppContext).cf_business_processes.Where(bp => (bp.tenant_id == (tenantId)) && (bp.is_deleted != 1)).ToList())
            {
                JsonRetData.Add(new DataSourceBp()
                {
                    id = bp.bp_id,
                    name = bp.name
                });
            }
            return JsonRetData;
        }

        /// <summary>
        /// The password to connect with: the stored one of data source <paramref name="dbId"/> where the page sent its placeholder
        /// and the server is still the stored one, else <paramref name="password"/> as it was sent.
        /// </summary>
        private string StoredPasswordFor(string password, string server, int dbId)
        {
            // The database is only queried when the placeholder came back; any other value skips
            // the lookup entirely.
            var storedDb = string.Equals(password, DummyLFPassword) ? cf_external_databases.GetExternalDb(AppContext, dbId) : null;
            // Pairs a stored password only with the server it was saved for, ignoring case:
            // placeholder plus the same server "SQL01" gives the decrypted stored password, while
            // placeholder plus "SQL02" returns the placeholder text itself as the password.
            return (storedDb != null && string.Equals(storedDb.sql_server, server, StringComparison.OrdinalIgnoreCase)) ? LFEncryptionProvider.Decrypt(storedDb.password) : password;
        }

        /// <summary>
        /// Throws on failure and returns nothing on success; the dbId is used only to recover a
        /// stored password when the placeholder is sent.
        /// </summary>
        public void TestDatasource(int dbId, int dbType, string server, string db, string user, string password)
        {
            WindowsImpersonationContext winAdmin = null;
            IntPtr pToken = IntPtr.Zero;
            try
            {
                DataBaseType dbtype = (DataBaseType)dbType;
                // Must run before connecting, otherwise the placeholder would be tried as the real
                // password.
                password = StoredPasswordFor(password, server, dbId);
                using (OdbcConnector master = OdbcConnector.GetODBCConnection(out winAdmin, out pToken, dbtype, server, db, user, password))
                {
                    master.TestConnect();
                }
            }
            finally
            {
                // GetODBCConnection may start impersonation, so it is ended and the token closed
                // even when the connection test throws.
                if (winAdmin != null)
                {
                    winAdmin.Undo();
                    winAdmin = null;
                }
                if (pToken != IntPtr.Zero)
                {
                    WindowsImpersonation.CloseHandle(pToken);
                    pToken = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Connects with the given credentials, reads the table list (and, for SQL Server, the
        /// collation and stored procedures), then creates or updates the source record, syncs the
        /// lists and commits. Strings returned by the sync calls are appended to BPsAffected, which
        /// the caller must pass non-null.
        /// </summary>
        public DataSourceProfile RegisterDataSource(int dbType, string sourceDisplayName, string server, string db, string user, string pw, bool edit, int dbId, TimeZoneInfo tz, List<string> BPsAffected)
        {
            WindowsImpersonationContext winAdmin = null;
            IntPtr pToken = IntPtr.Zero;
            try
            {
                DataBaseType dbtype = (DataBaseType)dbType;
                // For an edit where the page sent the placeholder and the server is unchanged, the
                // stored password is used both to connect and to be re-encrypted below.
                pw = StoredPasswordFor(pw, server, dbId);
                using (OdbcConnector master = OdbcConnector.GetODBCConnection(out winAdmin, out pToken, dbtype, server, db, user, pw))
                {

                    string mssqlSprocQuery = string.Empty;
                    string databaseCollationQuery = string.Empty;
                    string databaseCollation = string.Empty;
                    bool caseSensitive = true;
                    // The first copy doubles single quotes for use inside a string literal
                    // ("O'Brien" becomes "O''Brien"); the second doubles closing brackets for a
                    // bracketed identifier ("a]b" becomes "a]]b").
                    string cleanDbForField = db.Replace("'", "''");
                    string cleanDbForTable = db.Replace("]", "]]");

                    // Only SQL Server gets the collation and procedure queries; other types keep
                    // caseSensitive true and sprocs null.
                    if(dbtype == DataBaseType.MSSQLSERVER)
                    {
                        databaseCollationQuery = $"SELECT CONVERT (varchar, DATABASEPROPERTYEX('{cleanDbForField}','collation'))";
                        mssqlSprocQuery = "SELECT sys.schemas.name AS schema_name, s.name from [" + cleanDbForTable + "].sys.procedures as s "
                                        + "INNER JOIN sys.schemas ON s.schema_id = sys.schemas.schema_id where s.name not in";
                        mssqlSprocQuery += "('sp_dropdiagram', 'sp_upgraddiagrams', 'sp_helpdiagrams', 'sp_helpdiagramdefinition', 'sp_creatediagram', 'sp_renamediagram', 'sp_alterdiagram') ORDER BY s.name";
                    }

                    // Fetched for every database type, while impersonation from the connection is
                    // still in effect.
                    DataTable tables = master.GetTableNames(cleanDbForTable);

                    DataTable sprocs = null;
                    if(dbtype == DataBaseType.MSSQLSERVER)
                    {
                        // The first column of the first row holds the collation name.
                        databaseCollation = master.GetTable(databaseCollationQuery).Rows.Cast<DataRow>().FirstOrDefault().ItemArray[0].ToString();

                        // Collation names carry "_CI" for case-insensitive, for example
                        // "SQL_Latin1_General_CP1_CI_AS" contains "_CI_"; anything else, including
                        // "_CS_", leaves caseSensitive true.
                        if (databaseCollation.Contains("_CI_") || databaseCollation.EndsWith("_CI"))
                        {
                            caseSensitive = false;
                        }
                        // Lists user procedures with their schema, excluding the diagram support
                        // procedures named in the query, ordered by name.
                        sprocs = master.GetTable(mssqlSprocQuery);
                    }

                    // Impersonation ends here, before the application database is written, so the
                    // registration and sync below run under the normal identity; nulling the
                    // fields stops the finally block from undoing or closing them a second time.
                    if (winAdmin != null)
                    {
                        winAdmin.Undo();
                        winAdmin = null;
                    }
                    if (pToken != IntPtr.Zero)
                    {
                        WindowsImpersonation.CloseHandle(pToken);
                        pToken = IntPtr.Zero;
                    }

                    // Register or edit
                    cf_external_databases source = null;
                    // On edit the existing record is updated in place; every connection field is
                    // overwritten and the password is re-encrypted.
                    if (edit)
                    {
                        source = cf_external_databases.GetExternalDb(AppContext, dbId);
                        source.sql_server = server;
                        // Null display name or database name is stored as an empty string.
                        source.database_display_name = (sourceDisplayName == null) ? "" : sourceDisplayName;
                        source.sql_database = (db == null) ? "" : db;
                        source.user_account = user;
                        source.password = LFEncryptionProvider.Encrypt(pw);
                        // UTC time is stored with Unspecified kind; readers convert it from UTC
                        // with ConvertUTCToLocalTimeWithOffset.
                        source.register_time = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
                    }
                    else
                    {
                        // The create path passes the display name and database name as given,
                        // without the empty-string substitution of the edit path.
                        source = cf_external_databases.CreateExternalDatabase(AppContext, dbType, sourceDisplayName, server, db, user, LFEncryptionProvider.Encrypt(pw));
                    }

                    cf_external_datasources extSource = new cf_external_datasources();
                    // Procedures are synced only when they were read, that is only for SQL Server;
                    // both syncs receive the detected case sensitivity.
                    BPsAffected.AddRange(extSource.SyncDbTables(AppContext, source.database_id, dbType, tables, caseSensitive));
                    if (sprocs != null)
                    {
                        BPsAffected.AddRange(extSource.SyncDbStoredProcedures(AppContext, source.database_id, dbType, sprocs, caseSensitive));
                    }
                    // A single commit saves the source record and both syncs together.
                    AppContext.Commit();

                    // The profile sent back carries the placeholder instead of the password and
                    // the time as year-month-day, 24-hour time and offset, such as "+02:00".
                    var returnVal = new DataSourceProfile()
                    {
                        dbId = source.database_id,
                        dbType = source.database_type,
                        displayName = source.database_display_name,
                        server = source.sql_server,
                        db = source.sql_database,
                        user = source.user_account,
                        driver = source.driver,
                        time = (source.register_time != null) ? DateTimeHelper.ConvertUTCToLocalTimeWithOffset(source.register_time, tz).Value.ToString("yyyy'-'MM'-'dd HH':'mm':'ss zzz") : "",
                        password = DummyLFPassword,
                        caseSensitive = caseSensitive
                    };

                    return returnVal;

                }
            }
            finally
            {
                if (winAdmin != null)
                {
                    winAdmin.Undo();
                    winAdmin = null;
                }
                if (pToken != IntPtr.Zero)
                {
                    WindowsImpersonation.CloseHandle(pToken);
                    pToken = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Reports Oracle client support from the registry: true as soon as any subkey name of the
        /// Oracle key, in the native or the 32-bit view, contains "KEY_" (case-sensitive match);
        /// false when neither key exists or none matches.
        /// </summary>
        public bool AllowOracle()
        {
            // OpenSubKey returns null when the key is absent, so each branch is skipped rather
            // than failing.
            RegistryKey oracleSoftwareLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Oracle");
            if (oracleSoftwareLocalMachine != null)
            {
                string[] oracleSoftwareSubKeyNames1 = oracleSoftwareLocalMachine.GetSubKeyNames();
                foreach (string subkey in oracleSoftwareSubKeyNames1)
                {
                    if (subkey.Contains("KEY_"))
                    {
                        return true;
                    }
                }
            }

            // The Wow6432Node path covers an Oracle client registered in the 32-bit registry view.
            RegistryKey oracleSoftware64LocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Oracle");
            if (oracleSoftware64LocalMachine != null)
            {
                string[] oracleSoftwareSubKeyNames2 = oracleSoftware64LocalMachine.GetSubKeyNames();
                foreach (string subkey in oracleSoftwareSubKeyNames2)
                {
                    if (subkey.Contains("KEY_"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null for id 0; for other ids the record is loaded with GetExternalDb and its
        /// behaviour on an unknown id applies.
        /// </summary>
        public DataSourceProfile GetDataSourceProfileById(int dbid, TimeZoneInfo tz)
        {
            if (dbid == 0)
            {
                // Zero is a LF Forms reserved number, meaning there is no external data datasource associated with this lookup Rule.
                return null;
            }

            cf_external_databases dbSource = cf_external_databases.GetExternalDb(AppContext, dbid);

            // Without a display name the label is built as "server database (user)", for example
            // "SQL01 Sales (app)"; the password field always carries the placeholder.
            var dataSource = new DataSourceProfile()
            {
                dbId = dbSource.database_id,
                dbType = dbSource.database_type,
                displayName = (dbSource.database_display_name == null) ? string.Format("{0} {1} ({2})", dbSource.sql_server, dbSource.sql_database, dbSource.user_account) : dbSource.database_display_name,
                server = dbSource.sql_server,
                db = dbSource.sql_database,
                user = dbSource.user_account,
                driver = dbSource.driver,
                password = DummyLFPassword,
                time = (dbSource.register_time != null) ? DateTimeHelper.ConvertUTCToLocalTimeWithOffset(dbSource.register_time, tz).Value.ToString("yyyy'-'MM'-'dd HH':'mm':'ss zzz") : ""
            };

            return dataSource;
        }

        /// <summary>
        /// Builds one definition per external database, pairing its profile with the ids of the
        /// business processes that use it.
        /// </summary>
        public List<DataSourceDefinition> LoadAllDataSources(TimeZoneInfo tz)
        {
            List<DataSourceDefinition> allDataSources = new List<DataSourceDefinition>();


            // load the datasource profiles
            foreach (var dbSource in cf_external_databases.GetExternalDbList(AppContext))
            {
                IEnumerable<cf_business_processes> bpUsing = null;
                // Only the first table, or failing that the first stored procedure, supplies the
                // data source id used to look up business processes.
                var cfExtDbTables = dbSource.cf_external_dbtables.FirstOrDefault();
                var cfExtDbStoredProcedures = dbSource.cf_external_stored_procedures.FirstOrDefault();
                int dbSourceId = -1;
                if (cfExtDbTables != null)
                {
                    dbSourceId = cfExtDbTables.datasource_id;
                }
                else if (cfExtDbStoredProcedures != null)
                {
                    dbSourceId = cfExtDbStoredProcedures.datasource_id;
                }

                // The id starts at -1, so a database with neither tables nor procedures falls to
                // the empty list below.
                if (dbSourceId > 0)
                {
                    try
                    {
                        bpUsing = cf_external_datasources.GetDataSourceBps(AppContext, dbSourceId);
                    }
                    catch (Exception e)
                    {
                        // The original error is logged and replaced by a not-found error carrying
                        // the data source id.
                        FormsLoggingService.Current.HandleError(FormsAppContext.Current, e);
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ConfigurationDataSourceNotFoundError, dbSourceId);
                    }
                }
                else
                {
                    // In this case, we're not attached to any table, so no BP can use this.
                    bpUsing = new List<cf_business_processes>();
                }
                // The profile is built the same way as in GetDataSourceProfileById, including the
                // label fallback and the placeholder password.
                DataSourceDefinition source = new DataSourceDefinition()
                {
                    profile = new DataSourceProfile()
                    {
                        dbId = dbSource.database_id,
                        dbType = dbSource.database_type,
                        displayName = (dbSource.database_display_name == null) ? string.Format("{0} {1} ({2})", dbSource.sql_server, dbSource.sql_database, dbSource.user_account) : dbSource.database_display_name,
                        server = dbSource.sql_server,
                        db = dbSource.sql_database,
                        user = dbSource.user_account,
                        driver = dbSource.driver,
                        password = DummyLFPassword,
                        time = (dbSource.register_time != null) ? DateTimeHelper.ConvertUTCToLocalTimeWithOffset(dbSource.register_time, tz).Value.ToString("yyyy'-'MM'-'dd HH':'mm':'ss zzz") : ""
                    },
                    bps = bpUsing.Select(bp => bp.bp_id).ToList()
                };
                allDataSources.Add(source);

            }
            return allDataSources;
        }

        /// <summary>
        /// Returns normally if the record loads; any exception from GetExternalDb is turned into a
        /// not-found error for dbId.
        /// </summary>
        public void CheckIfDataSourceExists(int dbId)
        {
            try
            {
                cf_external_databases.GetExternalDb(AppContext, dbId);
            }
            catch
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.ConfigurationDataSourceNotFoundError, dbId);
            }
        }

        /// <summary>
        /// Lists the tables recorded for database sourceId, ordered by name; an unknown id gives an
        /// empty list.
        /// </summary>
        public List<DataSourceTable> GetDataSource(int sourceId)
        {
            var tables = new List<DataSourceTable>();

            // get a list of tables from this db
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                // OfType keeps only table entries of cf_external_datasources, leaving out stored
                // procedures.
                foreach (var table in entity.cf_external_datasources.OfType<cf_external_dbtables>().Where(d => d.database_id == sourceId).OrderBy(i => i.table_name).ToList())
                {
                    var tbl = new DataSourceTable();
                    tbl.sourceId = table.datasource_id;
                    tbl.name = table.table_name;
                    // Only a stored value of exactly 1 counts as allowed offline.
                    tbl.allowOffline = table.allow_offline == 1;
                    tables.Add(tbl);
                }
            }
            return tables;
        }

        /// <summary>
        /// Sets the allow_offline flag of each listed data source to 1 or 0; ids with no matching
        /// record are skipped.
        /// </summary>
        public void UpdateWhitelistInTables(List<DataSourceTable> updatedTables)
        {
            var entity = EntityModelHelper.GetEntityContext(AppContext);
            foreach (var table in updatedTables)
            {
                var newTable = entity.cf_external_datasources.FirstOrDefault(d => d.datasource_id == table.sourceId);
                if (newTable != null)
                {
                    newTable.allow_offline = table.allowOffline ? (short)1 : (short)0;
                }
            }
            // One save covers all updated rows.
            entity.SaveChanges();
        }

        /// <summary>
        /// Lists the stored procedures recorded for database dbid, ordered by name; sourceId holds
        /// each entry's data source id and allowOffline is left unset.
        /// </summary>
        public List<DataSourceTable> GetStoredProcedures(int dbid)
        {
            List<DataSourceTable> procedures = new List<DataSourceTable>();
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                // OfType keeps only stored-procedure entries.
                foreach (var value in entity.cf_external_datasources.OfType<cf_external_stored_procedures>().Where(d => d.database_id == dbid).OrderBy(i => i.stored_procedure_name).ToList())
                {
                    var p = new DataSourceTable();
                    p.name = value.stored_procedure_name;
                    p.sourceId = value.datasource_id;
                    procedures.Add(p);
                }
            }
            return procedures;
        }

        /// <summary>
        /// Opens a live connection with the stored, decrypted credentials of the table's database
        /// and returns the column names that GetColumns reports for that table and schema.
        /// </summary>
        public List<DataSourceTableColumn> GetDataSourceColumns(int sourceId)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                WindowsImpersonationContext winAdmin = null;
                IntPtr pToken = IntPtr.Zero;
                // Set before the try so the catch can read it; if loading fails before the real
                // type is known, it stays MSSQLSERVER and a missing file is rethrown as is.
                DataBaseType dbtype = DataBaseType.MSSQLSERVER;
                try
                {
                    // First throws when sourceId does not name a table entry, for example when it
                    // is a stored procedure's id.
                    var dbSource = entity.cf_external_datasources.OfType<cf_external_dbtables>().First(s => s.datasource_id == sourceId);
                    var externalDataBase = entity.cf_external_databases.First(d => d.database_id == dbSource.database_id);
                    dbtype = (DataBaseType)externalDataBase.database_type;

                    // Open connection
                    using (OdbcConnector user = OdbcConnector.GetODBCConnection(out winAdmin, out pToken, dbtype, externalDataBase.sql_server, externalDataBase.sql_database, externalDataBase.user_account, QuaraZo.CommonUtils.LFEncryptionProvider.Decrypt(externalDataBase.password)))
                    {
                        // Each row's Column_Name value becomes one entry, in the order GetColumns
                        // returns them.
                        DataTable a = user.GetColumns(dbSource.datasource_id, dbSource.table_name, dbSource.table_schema);
                        List<DataSourceTableColumn> columns = new List<DataSourceTableColumn>();
                        foreach (DataRow r in a.Rows)
                        {
                            var column = r["Column_Name"];
                            columns.Add(new DataSourceTableColumn() { name = column.ToString() });
                        }
                        return columns;
                    }
                }
                catch (System.IO.FileNotFoundException)
                {
                    // A missing file is reported as a missing Oracle client only for Oracle
                    // sources; for other types the original exception is rethrown.
                    if (dbtype == DataBaseType.ORACLE)
                    {
                        throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ConfigurationOracleNotFound);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    // SQL Server errors are wrapped in the invalid-lookup error, keeping the
                    // original as the inner cause.
                    throw LFFormsExceptionFactory.Current.NewExceptionToLog(e, FormsErrorCode.InvalidMSSQLLookup);
                }
                finally
                {
                    // Impersonation is ended on every path, including the early return from inside
                    // the using block.
                    if (winAdmin != null)
                    {
                        winAdmin.Undo();
                    }
                    WindowsImpersonation.CloseHandle(pToken);
                }
            }
        }

        /// <summary>
        /// Returns the input parameter names of a stored procedure entry, read live from its
        /// database with the stored, decrypted credentials.
        /// </summary>
        public List<DataSourceTableColumn> GetDataSourceStoredProc(int sourceId)
        {
            using (LFFormsEntities entity = new LFFormsEntities())
            {
                WindowsImpersonationContext winAdmin = null;
                IntPtr pToken = IntPtr.Zero;

                try
                {
                    // First throws when sourceId does not name a stored-procedure entry.
                    var dbSource = entity.cf_external_datasources.OfType<cf_external_stored_procedures>().First(s => s.datasource_id == sourceId);
                    var externalDataBase = entity.cf_external_databases.First(d => d.database_id == dbSource.database_id);
                    var dbType = (DataBaseType)externalDataBase.database_type;

                    using (OdbcConnector user = OdbcConnector.GetODBCConnection(out winAdmin, out pToken, dbType, externalDataBase.sql_server, externalDataBase.sql_database, externalDataBase.user_account, QuaraZo.CommonUtils.LFEncryptionProvider.Decrypt(externalDataBase.password)))
                    {
                        string sql = string.Empty;
                        List<ParameterDB> paramList = new List<ParameterDB>();
                        string storedprocName = dbSource.stored_procedure_name;

                        // Strips a schema prefix and brackets: "[dbo].[GetOrders]" becomes
                        // "[GetOrders]" here and "GetOrders" after the next step.
                        int schemaIdx = storedprocName.IndexOf("].");
                        if (schemaIdx != -1)
                        {
                            storedprocName = storedprocName.Substring(schemaIdx + 2);
                        }

                        // Removes the first and last characters when the name starts with "[" and
                        // is longer than two characters.
                        if (storedprocName.Length > 2 && storedprocName.Substring(0, 1) == "[")
                        {
                            storedprocName = storedprocName.Substring(1, storedprocName.Length - 2);
                        }

                        // Only SQL Server gets a query: IN parameters matched by procedure name,
                        // in declared order, with the name passed as a parameter rather than
                        // spliced into the text.
                        if (dbType == DataBaseType.MSSQLSERVER)
                        {
                            sql = "SELECT PARAMETER_NAME FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME = @param1 and PARAMETER_MODE like 'IN' ORDER BY ORDINAL_POSITION";
                            paramList.Add(new ParameterDB { value = storedprocName });
                        }

                        DataTable dt = user.GetTable(sql, paramList);
                        List<DataSourceTableColumn> columns = new List<DataSourceTableColumn>();
                        // Each row's first column holds a name such as "@OrderId", stored as
                        // "OrderId".
                        foreach (DataRow r in dt.Rows)
                        {
                            columns.Add(new DataSourceTableColumn() { name = r[0].ToString().Substring(1) }); // remove @ symbol
                        }

                        return columns;
                    }
                }
                finally
                {
                    if (winAdmin != null)
                    {
                        winAdmin.Undo();
                    }
                    WindowsImpersonation.CloseHandle(pToken);
                }
            }
        }

        /// <summary>
        /// Checks every lookup rule on the tables and stored procedures of database dbId against
        /// the live columns or parameters. With a case-insensitive database, a mapping that differs
        /// only in case is renamed to the live spelling; otherwise a missing column marks the rule
        /// failed. Failed rules are disabled and their business process names returned. No save or
        /// commit call is made here, so the renames and disabled flags stay pending on the context.
        /// </summary>
        public List<string> UpdateLookUpRules(int dbId, bool caseSensitive)
        {
            List<string> FailedLookUpRules = new List<string>();
            var entity = EntityModelHelper.GetEntityContext(AppContext);
            List<int> FailedLookUpRuleIds = new List<int>();
            LookUpRuleRepository lookUpRuleRepository = new LookUpRuleRepository(AppContext);

            // Reads table entries through a fresh context, so only tables already saved to the
            // database are checked.
            var tables = GetDataSource(dbId);

            foreach (var table in tables)
            {
                var lookUpRules = lookUpRuleRepository.GetLookUpRulesByDataSourceId(table.sourceId);

                // Live columns are fetched only for tables that have rules, one connection per
                // such table.
                if (lookUpRules.Any())
                {
                    var columns = GetDataSourceColumns(table.sourceId);
                    string[] columnArray = new string[] { };

                    // An empty column list leaves an empty array, so every mapping on that table
                    // fails.
                    if (columns.Any())
                    {
                        columnArray = columns.Select(x => x.name).ToArray();
                    }

                    foreach (var lookUpRule in lookUpRules)
                    {
                        foreach (var fieldmapping in lookUpRule.cf_field_column_mapping.ToList())
                        {
                            // Contains is an exact, case-sensitive match.
                            if (!columnArray.Contains(fieldmapping.external_datasource_column))
                            {
                                // On a case-sensitive database there is no rename; the rule fails
                                // at the first missing column and the loop stops.
                                if (caseSensitive)
                                {
                                    FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                    // Adds the name of the first business process whose form
                                    // fields map through this rule, or null when none does.
                                    FailedLookUpRules.Add(entity.cf_business_processes
                                    .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                    break;
                                }
                                else
                                {
                                    string updatedColumnName = string.Empty;
                                    // Compares lowercased names: mapping "CustID" against live
                                    // column "custid" finds "custid", and the mapping is rewritten
                                    // to that spelling.
                                    updatedColumnName = columnArray.FirstOrDefault(column => column.ToLower() == fieldmapping.external_datasource_column.ToLower());
                                    if (!string.IsNullOrEmpty(updatedColumnName)) // the new column with different casing was found
                                    {
                                        fieldmapping.external_datasource_column = updatedColumnName;
                                    }
                                    else
                                    {// if it was not found
                                        FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                        FailedLookUpRules.Add(entity.cf_business_processes
                                        .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                        break;
                                    }
                                }
                            }
                        }

                        // Lookup tokens are checked only if the field mappings passed, so each
                        // rule is added to the failed lists at most once per source.
                        if (!FailedLookUpRuleIds.Contains(lookUpRule.lookup_rule_id))
                        {
                            foreach (var lookupToken in lookUpRule.cf_lookup_tokens.ToList())
                            {
                                if (!columnArray.Contains(lookupToken.external_datasource_column))
                                {
                                    if (caseSensitive)
                                    {
                                        FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                        FailedLookUpRules.Add(entity.cf_business_processes
                                        .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(tokens => tokens.cf_lookup_tokens.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id)))).Select(n => n.name).FirstOrDefault());
                                        break;
                                    }
                                    else
                                    {
                                        string updatedColumnName = string.Empty;
                                        updatedColumnName = columnArray.FirstOrDefault(column => column.ToLower() == lookupToken.external_datasource_column.ToLower());
                                        if (!string.IsNullOrEmpty(updatedColumnName)) // the new column with different casing was found
                                        {
                                            lookupToken.external_datasource_column = updatedColumnName;
                                        }
                                        else
                                        {// if it was not found
                                            FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                            FailedLookUpRules.Add(entity.cf_business_processes
                                                .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                            break;
                                        }
                                    }
                                }
                            }
                        }


                    }
                }
            }

            // Stored procedures are checked against their input parameters instead of table
            // columns.
            var storedProcedures = GetStoredProcedures(dbId);

            foreach (var table in storedProcedures)
            {
                var lookUpRules = lookUpRuleRepository.GetLookUpRulesByDataSourceId(table.sourceId);

                if (lookUpRules.Any())
                {
                    // Parameter names come back without the leading "@", so they compare directly
                    // with the stored column names.
                    var columns = GetDataSourceStoredProc(table.sourceId);
                    string[] columnArray = new string[] { };

                    if (columns.Any())
                    {
                        columnArray = columns.Select(x => x.name).ToArray();
                    }

                    foreach (var lookUpRule in lookUpRules)
                    {
                        // Counts tokens plus parent-field mappings that match, exactly or after a
                        // case rename; it must equal the number of input parameters for the rule
                        // to pass.
                        int totalCorrectColumns = 0;

                        // Tokens are checked first; a failed token stops the loop without adding
                        // to the count.
                        foreach (var lookupToken in lookUpRule.cf_lookup_tokens.ToList())
                        {
                            if (!columnArray.Contains(lookupToken.external_datasource_column))
                            {
                                if (caseSensitive)
                                {
                                    FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                    FailedLookUpRules.Add(entity.cf_business_processes
                                        .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(tokens => tokens.cf_lookup_tokens.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id)))).Select(n => n.name).FirstOrDefault());
                                    break;
                                }
                                else
                                {
                                    string updatedColumnName = string.Empty;
                                    updatedColumnName = columnArray.FirstOrDefault(column => column.ToLower() == lookupToken.external_datasource_column.ToLower());
                                    if (!string.IsNullOrEmpty(updatedColumnName)) // the new column with different casing was found
                                    {
                                        lookupToken.external_datasource_column = updatedColumnName;
                                    }
                                    else
                                    {// if it was not found
                                        FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                        FailedLookUpRules.Add(entity.cf_business_processes
                                        .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                        break;
                                    }
                                }
                            }
                            // Reached for every matching or renamed token; on a miss the break
                            // above skips it.
                            totalCorrectColumns++;
                        }

                        // Field mappings are checked only if all tokens matched.
                        if (!FailedLookUpRuleIds.Contains(lookUpRule.lookup_rule_id))
                        {
                            foreach (var fieldmapping in lookUpRule.cf_field_column_mapping.ToList())
                            {

                                // Only parent-field mappings correspond to procedure parameters;
                                // other mapping types are neither checked nor counted.
                                if (fieldmapping is cf_lookup_parent_fields)
                                {
                                    if (!columnArray.Contains(fieldmapping.external_datasource_column))
                                    {
                                        if (caseSensitive)
                                        {
                                            FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                            FailedLookUpRules.Add(entity.cf_business_processes
                                            .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                            break;
                                        }
                                        else
                                        {
                                            string updatedColumnName = string.Empty;
                                            updatedColumnName = columnArray.FirstOrDefault(column => column.ToLower() == fieldmapping.external_datasource_column.ToLower());
                                            if (!string.IsNullOrEmpty(updatedColumnName)) // the new column with different casing was found
                                            {
                                                fieldmapping.external_datasource_column = updatedColumnName;
                                            }
                                            else
                                            {// if it was not found
                                                FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                                FailedLookUpRules.Add(entity.cf_business_processes
                                                .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                                                break;
                                            }
                                        }
                                    }
                                    // Counted only for parent-field mappings that matched or were
                                    // renamed.
                                    totalCorrectColumns++;
                                }
                            }

                            // Every parameter must be supplied: with 2 tokens and 1 parent field
                            // the count is 3, which passes for a procedure with 3 input parameters
                            // and fails for one with 4.
                            if (totalCorrectColumns != columnArray.Length)
                            {
                                FailedLookUpRuleIds.Add(lookUpRule.lookup_rule_id);
                                FailedLookUpRules.Add(entity.cf_business_processes
                                    .Where(p => p.cf_bp_processes.Any(f => f.cf_forms.Any(flds => flds.cf_fields.Any(cm => cm.cf_field_column_mapping.Any(lr => lr.lookup_rule_id == lookUpRule.lookup_rule_id))))).Select(n => n.name).FirstOrDefault());
                            }
                        }
                    }
                }
            }

            // Find is expected to return each failed id; the flag is set on the tracked entity.
            foreach (var failedRuleId in FailedLookUpRuleIds)
            {
                lookUpRuleRepository.Find(failedRuleId).IsDisabled = true;
            }


            // The list can hold null entries and repeated names when several failed rules belong
            // to the same business process.
            return FailedLookUpRules;
        }

        /// <summary>
        /// Removes the external database record and whatever DeleteExternalDatabase removes with
        /// it.
        /// </summary>
        public void DeleteDataSource(int sourceId)
        {
            cf_external_databases.DeleteExternalDatabase(AppContext, sourceId);
        }

        #endregion methods
#pragma warning restore 1591
    }
}
