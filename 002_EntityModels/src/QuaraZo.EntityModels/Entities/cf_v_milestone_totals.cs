/*
 * Maps a cf_v_milestone_totals row: a name with a total, which may be null, and a cycleTime held
 * as a double.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_milestone_totals")]
    public partial class cf_v_milestone_totals : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public double cycleTime { get; set; }
        public string name { get; set; }
        public int? total { get; set; }
    }
}
