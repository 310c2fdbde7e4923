/*
 * Entity for the static_report_data table storing one row as JSON in row_json, together with the
 * sr_id and isd values it is filed under.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("static_report_data")]
    public partial class static_report_data : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string isd { get; set; }
        public string row_json { get; set; }
        public int sr_id { get; set; }
    }
}
