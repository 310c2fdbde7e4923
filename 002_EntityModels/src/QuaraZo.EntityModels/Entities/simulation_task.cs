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
        public int id { get; set; }
    }
}
