namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("prediction_engines")]
    public partial class prediction_engines : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
