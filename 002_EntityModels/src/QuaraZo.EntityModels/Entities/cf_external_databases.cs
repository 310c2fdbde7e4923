namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// An external database that lookup rules read: its server, database and the account it is read with.
    /// </summary>
    [Table("cf_external_databases")]
    public partial class cf_external_databases : IAggregateRoot
    {
        [Key]
        public int database_id { get; set; }
        public string sql_database { get; set; }
        public string sql_server { get; set; }
        public string user_account { get; set; }
        /// <summary>The kind of database (1 SQL Server, 2 Oracle ...: E_Forms.Classes.OdbcConnector.DataBaseType).</summary>
        public int database_type { get; set; }
        /// <summary>The account's password, encrypted (LFEncryptionProvider).</summary>
        public string password { get; set; }
        /// <summary>The name the data source is shown under (empty: server, database and account).</summary>
        public string database_display_name { get; set; }
        /// <summary>The ODBC driver the data source is read through.</summary>
        public string driver { get; set; }
        /// <summary>When (UTC) the data source was registered or last changed.</summary>
        public DateTime? register_time { get; set; }
        public virtual ICollection<cf_external_dbtables> cf_external_dbtables { get; set; } = new HashSet<cf_external_dbtables>();
        public virtual ICollection<cf_external_stored_procedures> cf_external_stored_procedures { get; set; } = new HashSet<cf_external_stored_procedures>();
    }
}
