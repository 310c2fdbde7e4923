/*
 * Maps a cf_timers row: a timer for one step of a worker instance within a main instance and
 * process, with a status, a trigger type and trigger parameters as text.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_timers")]
    public partial class cf_timers : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int main_instance_id { get; set; }
        public int process_id { get; set; }
        public int status { get; set; }
        public int step_id { get; set; }
        public string trigger_para_json { get; set; }
        public string trigger_type { get; set; }
        public int worker_instance_id { get; set; }
    }
}
