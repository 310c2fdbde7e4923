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
        public int id { get; set; }
    }
}
