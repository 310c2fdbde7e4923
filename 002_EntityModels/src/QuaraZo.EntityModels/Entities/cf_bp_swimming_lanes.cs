/*
 * Defines one swimming lane of a process: its name, background color, JSON configuration, end
 * marker text and display order s_order. is_deleted is a raw int, and process_id ties the lane to
 * its process.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_swimming_lanes")]
    public partial class cf_bp_swimming_lanes : IAggregateRoot
    {
        [Key]
        public int swimming_lane_id { get; set; }
        public string bg_color { get; set; }
        public string config_json { get; set; }
        public string ends_at { get; set; }
        public int is_deleted { get; set; }
        public string name { get; set; }
        public int process_id { get; set; }
        public int s_order { get; set; }
    }
}
