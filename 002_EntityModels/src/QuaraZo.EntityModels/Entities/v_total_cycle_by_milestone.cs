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
    }
}
