/*
 * Entity for the simulation_configuration table: start and end dates, a startby string and a
 * sim_config string, tied to a simulation_bp_definition through the plain sim_bp_def_id integer.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("simulation_configuration")]
    public partial class simulation_configuration : IAggregateRoot
    {
        [Key]
        public int config_id { get; set; }
        public DateTime end_date { get; set; }
        public int sim_bp_def_id { get; set; }
        public string sim_config { get; set; }
        public DateTime start_date { get; set; }
        public string startby { get; set; }
    }
}
