/*
 * Maps an email_approval_to_resume row keyed by a string resume_id that callers must set, with
 * action_name, action_date and an int action_by.
 */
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
        public string resume_id { get; set; }
        public int action_by { get; set; }
        public DateTime action_date { get; set; }
        public string action_name { get; set; }
    }
}
