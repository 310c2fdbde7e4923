/*
 * Entity for the simulation_task table describing one task at a process step: integer type,
 * priority, due-date and duration parameters, and its resources as a single string.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("simulation_task")]
    public partial class simulation_task : IAggregateRoot
    {
        [Key]
        public int task_id { get; set; }
        public int due_date_param { get; set; }
        public int duration_param { get; set; }
        public int priority { get; set; }
        public int process_id { get; set; }
        public string resource_list { get; set; }
        public int step_id { get; set; }
        public int task_type { get; set; }
    }
}
