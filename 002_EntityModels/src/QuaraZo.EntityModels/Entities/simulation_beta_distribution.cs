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
        public int id { get; set; }
    }
}
