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
    }
}
