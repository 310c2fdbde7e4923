namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_worker_instnc_to_resume_archive")]
    public partial class cf_bp_worker_instnc_to_resume_archive : IAggregateRoot
    {
        [Key]
        public string resume_id { get; set; }
        public virtual cf_bp_worker_instances cf_bp_worker_instances { get; set; }
        public int id { get; set; }
        public string step_name { get; set; }
    }
}
