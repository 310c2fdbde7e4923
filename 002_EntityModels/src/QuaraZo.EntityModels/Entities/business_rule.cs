namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("business_rule")]
    public partial class business_rule : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
