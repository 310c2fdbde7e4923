namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("email_approval_to_resume")]
    public partial class email_approval_to_resume : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
