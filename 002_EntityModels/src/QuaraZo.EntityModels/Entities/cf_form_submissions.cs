namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_form_submissions")]
    public partial class cf_form_submissions : IAggregateRoot
    {
        public cf_form_submissions()
        {
            this.cf_bp_worker_instnc_to_resume = new HashSet<cf_bp_worker_instnc_to_resume>();
        }

        [Key]
        public int submission_id { get; set; }
        public bool? IsDraft { get; set; }
        public string action { get; set; }
        public int? bp_instance_id { get; set; }
        public virtual cf_bp_step_form_mapping cf_bp_step_form_mapping { get; set; }
        public virtual ICollection<cf_bp_worker_instnc_to_resume> cf_bp_worker_instnc_to_resume { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public string comment { get; set; }
        public string created_by { get; set; }
        public DateTime? date_created { get; set; }
        public string draft_email { get; set; }
        public string draft_name { get; set; }
        public string draft_pwd { get; set; }
        public int? form_id { get; set; }
        public string ip_address { get; set; }
        public string priority { get; set; }
        public int? process_id { get; set; }
        public string status { get; set; }
        public int? step_id { get; set; }
        public virtual submission_extended_data submission_extended_data { get; set; }
        public bool IsAnonymousDraft { get; set; }
        public virtual cf_bp_main_instances cf_bp_main_instances { get; set; }
        public string cf_payment_history { get; set; }
        public DateTime? step_start_date { get; set; }
        public int user_snapshot_id { get; set; }
    }
}
