using System.Collections.Generic;
using System.Data;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// A connection to an external database that lookup rules read from (tables, views and stored procedures).
    /// </summary>
    public interface IDBConnector
    {
        /// <summary>Runs <paramref name="cmdTxt"/> with the positional parameters (?) in order and returns its rows.</summary>
        DataTable GetTable(string cmdTxt, ICollection<string> parameters);

        /// <summary>Opens and closes a connection; throws when the database cannot be reached.</summary>
        void TestConnect();

        /// <summary>Calls the stored procedure with the parameters ordered by their position and returns its rows.</summary>
        DataTable GetStoredProcedure(string storedProcedure, List<StoredProcData> parameters);
    }

    /// <summary>A parameter handed to an external stored procedure: the value of a form field or a token.</summary>
    public class StoredProcData
    {
        public string value { get; set; }
        /// <summary>The form field the value comes from; null for a token.</summary>
        public cf_fields field { get; set; }
        /// <summary>The stored procedure's parameter (without '@').</summary>
        public string columnname { get; set; }
        public int position { get; set; }
    }
}
