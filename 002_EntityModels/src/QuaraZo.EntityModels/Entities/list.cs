namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("list")]
    public partial class list : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
