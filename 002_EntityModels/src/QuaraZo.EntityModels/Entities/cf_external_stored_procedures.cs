namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A data source that is a stored procedure of an external database.
    /// </summary>
    [Table("cf_external_stored_procedures")]
    public partial class cf_external_stored_procedures : cf_external_datasources
    {
        public virtual cf_external_databases cf_external_databases { get; set; }
        public int database_id { get; set; }
        public string stored_procedure_name { get; set; }
        public int datasource_type { get; set; }
    }
}
