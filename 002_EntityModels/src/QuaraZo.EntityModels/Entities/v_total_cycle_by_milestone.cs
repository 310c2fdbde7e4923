/*
 * Entity mapped to v_total_cycle_by_milestone: for each milestone number and name, a count of main
 * instances and a nullable total cycle time as a double.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("v_total_cycle_by_milestone")]
    public partial class v_total_cycle_by_milestone : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int main_instance_count { get; set; }
        public int milestone { get; set; }
        public string milestone_name { get; set; }
        public double? total_cycle_time { get; set; }
    }
}
