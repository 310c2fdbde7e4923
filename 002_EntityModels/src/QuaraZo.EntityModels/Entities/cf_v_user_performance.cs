namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_user_performance")]
    public partial class cf_v_user_performance : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
