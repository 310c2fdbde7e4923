/*
 * Entity for the simulation_bp_definition table holding one simulation definition as the string
 * sim_def; simulation_configuration points at it by sim_bp_def_id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("simulation_bp_definition")]
    public partial class simulation_bp_definition : IAggregateRoot
    {
        [Key]
        public int sim_bp_def_id { get; set; }
        public string sim_def { get; set; }
    }
}
