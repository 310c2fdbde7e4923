/*
 * Extends cf_submissions with a submission's form, process and step, all nullable unlike in
 * cf_data_submissions. It also carries draft details: name, email, password, contents and an
 * anonymous flag.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_form_submissions")]
    public partial class cf_form_submissions : cf_submissions
    {
        /// <summary>
        /// A mapped bool column; IsAnonymousDraft is a separate column.
        /// </summary>
        public bool IsDraft { get; set; }
        public virtual cf_bp_step_form_mapping cf_bp_step_form_mapping { get; set; }
        public string draft_email { get; set; }
        public string draft_name { get; set; }
        public string draft_pwd { get; set; }
        public int? form_id { get; set; }
        public int? process_id { get; set; }
        public int? step_id { get; set; }
        public bool IsAnonymousDraft { get; set; }
        public string draft_contains { get; set; }
    }
}
