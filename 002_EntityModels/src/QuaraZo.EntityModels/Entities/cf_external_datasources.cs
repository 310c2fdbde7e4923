/*
 * Base of the two data-source kinds a lookup rule reads, cf_external_dbtables and
 * cf_external_stored_procedures, with the id and processes they share.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_external_datasources")]
    public partial class cf_external_datasources : IAggregateRoot
    {
        public cf_external_datasources()
        {
            // Starts empty, never null, for a new data source.
            this.cf_business_processes = new HashSet<cf_business_processes>();
        }

        [Key]
        public int datasource_id { get; set; }
        public virtual ICollection<cf_business_processes> cf_business_processes { get; set; }
        public short allow_offline { get; set; }
    }
}
