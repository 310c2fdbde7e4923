/*
 * Entity for the simulation_beta_distribution table holding beta distribution parameters: integer
 * alpha and beta, integer min and max bounds, a double average, and a flag to exclude weekends.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("simulation_beta_distribution")]
    public partial class simulation_beta_distribution : IAggregateRoot
    {
        [Key]
        public int beta_id { get; set; }
        public int alpha { get; set; }
        public double average { get; set; }
        public int beta { get; set; }
        public bool exclude_weekend { get; set; }
        public int max { get; set; }
        public int min { get; set; }
    }
}
