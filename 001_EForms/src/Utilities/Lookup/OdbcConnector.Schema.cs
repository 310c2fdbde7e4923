using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    /// <summary>
    /// What the data source pages read of an external database: its tables, a table's columns (remembered per data
    /// source until <see cref="ClearRememberedColumns"/>), and queries with numbered parameters.
    /// </summary>
    public partial class OdbcConnector : IDisposable
    {
        private static readonly ConcurrentDictionary<int, DataTable> RememberedColumns = new ConcurrentDictionary<int, DataTable>();
        private static readonly Regex ParameterMarker = new Regex(@"@param\d+");

        private DataBaseType? type;

        /// <summary>The database's tables and views: TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE.</summary>
        public DataTable GetTableNames(string database)
        {
            if (DatabaseType == DataBaseType.ORACLE)
            {
                return GetTable("SELECT OWNER AS TABLE_SCHEMA, TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM ALL_TABLES "
                    + "UNION ALL SELECT OWNER, VIEW_NAME, 'VIEW' FROM ALL_VIEWS ORDER BY 2");
            }
            string catalog = string.IsNullOrEmpty(database) ? "" : "[" + database + "].";
            return GetTable("SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM " + catalog + "INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME");
        }

        /// <summary>The columns (Column_Name) of a data source's table, read once and then remembered.</summary>
        public DataTable GetColumns(int datasourceId, string tableName, string schema)
        {
            return RememberedColumns.GetOrAdd(datasourceId, id =>
            {
                string sql = DatabaseType == DataBaseType.ORACLE
                    ? "SELECT COLUMN_NAME AS Column_Name FROM ALL_TAB_COLUMNS WHERE TABLE_NAME = ?" + (schema == null ? "" : " AND OWNER = ?") + " ORDER BY COLUMN_ID"
                    : "SELECT COLUMN_NAME AS Column_Name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = ?" + (schema == null ? "" : " AND TABLE_SCHEMA = ?") + " ORDER BY ORDINAL_POSITION";
                var parameters = new List<string> { tableName };
                if (schema != null)
                {
                    parameters.Add(schema);
                }
                return GetTable(sql, parameters);
            });
        }

        /// <summary>Forgets the columns read so far (a data source's database may have changed).</summary>
        public static void ClearRememberedColumns()
        {
            RememberedColumns.Clear();
        }

        /// <summary>Runs <paramref name="cmdTxt"/>, its @param1, @param2 ... markers taking the values in order.</summary>
        public DataTable GetTable(string cmdTxt, List<ParameterDB> parameters)
        {
            return GetTable(ParameterMarker.Replace(cmdTxt, "?"), parameters.Select(p => p.value).ToList());
        }

        private DataBaseType DatabaseType
        {
            get
            {
                if (type == null)
                {
                    type = connector is QuaraZo.EntityModels.Data.OracleDBConnector ? DataBaseType.ORACLE : DataBaseType.MSSQLSERVER;
                }
                return type.Value;
            }
        }

        /// <summary>Lets go of the database (each query opens and closes its own connection).</summary>
        public void Dispose()
        {
            connector = null;
        }
    }
}
