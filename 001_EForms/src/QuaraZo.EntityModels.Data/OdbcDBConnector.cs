/*
 * Runs SQL text and stored procedure calls against an external database over ODBC and returns the
 * rows as a new DataTable. Each call opens its own connection from the stored connection string,
 * binds the values as positional parameters and reads the rows through Fill. The connection and
 * command are disposed when the call returns. The subclasses differ only in the connection string
 * they build, and Credentials picks a SQL login or Windows authentication.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace QuaraZo.EntityModels.Data
{
    /// <summary>
    /// An <see cref="IDBConnector"/> over System.Data.Odbc; the subclasses make the connection string of their driver.
    /// </summary>
    public abstract class OdbcDBConnector : IDBConnector
    {
        protected OdbcDBConnector(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public DataTable GetTable(string cmdTxt, ICollection<string> parameters)
        {
            using (var connection = new OdbcConnection(ConnectionString))
            using (var command = new OdbcCommand(cmdTxt, connection))
            {
                // A null list runs the command with no parameters. ODBC binds by order, so the "?"
                // names mean nothing and the values must come in the order of the markers in
                // cmdTxt.
                foreach (string parameter in parameters ?? new string[0])
                {
                    command.Parameters.AddWithValue("?", parameter);
                }
                return Fill(connection, command);
            }
        }

        public void TestConnect()
        {
            using (var connection = new OdbcConnection(ConnectionString))
            {
                connection.Open();
            }
        }

        public DataTable GetStoredProcedure(string storedProcedure, List<StoredProcData> parameters)
        {
            // Sorting by position makes the n-th "?" take the n-th value.
            var ordered = (parameters ?? new List<StoredProcData>()).OrderBy(p => p.position).ToList();
            // Three parameters give "{CALL proc(?,?,?)}", and none gives "{CALL proc()}".
            string call = "{CALL " + storedProcedure + "(" + string.Join(",", ordered.Select(p => "?")) + ")}";
            using (var connection = new OdbcConnection(ConnectionString))
            using (var command = new OdbcCommand(call, connection) { CommandType = CommandType.StoredProcedure })
            {
                foreach (StoredProcData parameter in ordered)
                {
                    // The "@" name is set, but binding still follows the order of the sort above.
                    command.Parameters.AddWithValue("@" + parameter.columnname, parameter.value);
                }
                return Fill(connection, command);
            }
        }

        private static DataTable Fill(OdbcConnection connection, OdbcCommand command)
        {
            var table = new DataTable();
            // If the connection fails to open, this throws before any table comes back, and the
            // caller's using block closes the connection.
            connection.Open();
            using (var adapter = new OdbcDataAdapter(command))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>The account part of a connection string: the user and password, or the Windows account when no user is given.</summary>
        protected static string Credentials(string uid, string pwd)
        {
            // A uid of "sa" with pwd "x" gives "Uid=sa;Pwd=x;". An empty uid ignores pwd.
            return string.IsNullOrEmpty(uid) ? "Trusted_Connection=Yes;" : "Uid=" + uid + ";Pwd=" + pwd + ";";
        }
    }

    /// <summary>Microsoft SQL Server through its ODBC driver.</summary>
    public class MSSqlDBConnector : OdbcDBConnector
    {
        /// <summary>
        /// The arguments ("srv", "db", "", "") give "Driver={SQL
        /// Server};Server=srv;Database=db;Trusted_Connection=Yes;". An empty database leaves out
        /// the Database part.
        /// </summary>
        public MSSqlDBConnector(string server, string database, string uid, string pwd)
            : base("Driver={SQL Server};Server=" + server + ";" + (string.IsNullOrEmpty(database) ? "" : "Database=" + database + ";") + Credentials(uid, pwd))
        {
        }
    }

    /// <summary>Oracle through its ODBC driver; <paramref name="server"/> is the TNS service name.</summary>
    public class OracleDBConnector : OdbcDBConnector
    {
        public OracleDBConnector(string server, string uid, string pwd)
            : base("Driver={Microsoft ODBC for Oracle};Server=" + server + ";" + Credentials(uid, pwd))
        {
        }
    }
}
