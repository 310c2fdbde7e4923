namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_chart_config")]
    public partial class cf_bp_chart_config : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
