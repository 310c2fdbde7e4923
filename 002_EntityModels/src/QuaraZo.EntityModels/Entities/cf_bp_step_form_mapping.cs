/*
 * Maps a step to a form. step_id is the key, so each step has at most one row here, and a null
 * form_id leaves the step without a form.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_step_form_mapping")]
    public partial class cf_bp_step_form_mapping : IAggregateRoot
    {
        [Key]
        public int step_id { get; set; }
        public virtual cf_bp_steps cf_bp_steps { get; set; }
        public virtual cf_forms cf_forms { get; set; }
        public int? form_id { get; set; }
    }
}
