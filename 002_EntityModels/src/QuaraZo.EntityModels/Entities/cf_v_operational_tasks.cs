namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_v_operational_tasks")]
    public partial class cf_v_operational_tasks : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string dueIn24Hrs { get; set; }
        public string likelyOverdue { get; set; }
        public string onTime { get; set; }
        public string overdue { get; set; }
        public string stage { get; set; }
        public string stepId { get; set; }
        public string taskName { get; set; }
        public string total { get; set; }
    }
}
