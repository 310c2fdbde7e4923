/*
 * Entity for the static_report_process_mapping table tying a cf_bp_static_reports record, reached
 * through its navigation, to a process given by bp_id and bp_name.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("static_report_process_mapping")]
    public partial class static_report_process_mapping : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int bp_id { get; set; }
        public string bp_name { get; set; }
        public virtual cf_bp_static_reports cf_bp_static_reports { get; set; }
    }
}
