namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A data source that is a table of an external database.
    /// </summary>
    [Table("cf_external_dbtables")]
    public partial class cf_external_dbtables : cf_external_datasources
    {
        public virtual cf_external_databases cf_external_databases { get; set; }
        public int database_id { get; set; }
        public string table_name { get; set; }
        /// <summary>The table's schema (owner) in its database.</summary>
        public string table_schema { get; set; }
        public int datasource_type { get; set; }
    }
}
