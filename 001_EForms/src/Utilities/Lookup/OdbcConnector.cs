/*
 * Wraps a data connector picked by database kind and forwards table queries, stored procedure
 * calls and connection tests to it unchanged. The constructor sets the single connector field that
 * every other method calls through.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data;

namespace E_Forms.Classes
{
    /// <summary>
    /// Wraps the <see cref="QuaraZo.EntityModels.IDBConnector"/> so that it supports the OdbcDBConnector type functionality.
    /// </summary>
    public partial class OdbcConnector
    {
        public enum DataBaseType
        {
            Sql = 1, Oracle = 2, MySql = 3, Excel = 4, Access = 5,
            /// <summary>
            /// These aliases share the values of Sql and Oracle, so the constructor treats them the
            /// same.
            /// </summary>
            MSSQLSERVER = Sql, ORACLE = Oracle
        }

        private QuaraZo.EntityModels.IDBConnector connector;

        /// <summary>
        /// Constructor. Wraps the appropriate type of <see cref="QuaraZo.EntityModels.IDBConnector"/>, depending on the <paramref name="dbType"/> value.
        /// </summary>
        /// <param name="dbType">Supports Sql, Oracle</param>
        public OdbcConnector(DataBaseType dbType, string server, string database = "", string uid = "", string pwd = "")
        {
            // Only Sql and Oracle build a connector; other kinds such as Excel or Access leave the
            // field unset.
            switch (dbType)
            {
                case DataBaseType.Sql:
                    connector = new QuaraZo.EntityModels.Data.MSSqlDBConnector(server, database, uid, pwd);
                    break;
                case DataBaseType.Oracle:
                    // The Oracle connector takes no database name, so the database argument is
                    // ignored here.
                    connector = new QuaraZo.EntityModels.Data.OracleDBConnector(server, uid, pwd);
                    break;
            }
        }


        public DataTable GetTable(string cmdTxt)
        {
            // Supplies an empty parameter list rather than null.
            return GetTable(cmdTxt, new List<string>());
        }

        public DataTable GetTable(string cmdTxt, ICollection<string> parameters)
        {
            return connector.GetTable(cmdTxt, parameters);
        }

        public void TestConnect()
        {
            connector.TestConnect();
        }

        public DataTable GetStoredProcedure(string storedprocedure, List<QuaraZo.EntityModels.StoredProcData> parameters= null)
        {
            return connector.GetStoredProcedure(storedprocedure, parameters);
        }
    }
}
