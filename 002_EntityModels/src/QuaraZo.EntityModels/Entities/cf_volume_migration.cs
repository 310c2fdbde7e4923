namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A move of a business process's attachments to another volume (queued by the web application, run by the
    /// routing engine's attachment migration service).
    /// </summary>
    [Table("cf_volume_migration")]
    public partial class cf_volume_migration : IAggregateRoot
    {
        [Key]
        public int migration_id { get; set; }
        public int bp_id { get; set; }
        public int? dest_volume_id { get; set; }
        public short status { get; set; }
        public int migrated_count { get; set; }
        public DateTime? start_time { get; set; }
        public DateTime? finish_time { get; set; }
        public string error_message { get; set; }
    }
}
