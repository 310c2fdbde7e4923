namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("dataset_typed_formula")]
    public partial class dataset_typed_formula : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
