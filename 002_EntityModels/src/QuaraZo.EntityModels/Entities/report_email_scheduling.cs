/*
 * Entity for the report_email_scheduling table: a named schedule for a report_subview. It keeps
 * its email, repository and timing definitions as JSON strings, along with an integer status and
 * the creator's snapshot.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("report_email_scheduling")]
    public partial class report_email_scheduling : IAggregateRoot
    {
        [Key]
        public int scheduling_id { get; set; }
        public string email_definition_json { get; set; }
        public string repository_configuration_json { get; set; }
        public string scheduling_definition_json { get; set; }
        public int status { get; set; }
        public int subview_id { get; set; }
        public virtual cf_user_snapshot creator_snapshot { get; set; }
        public virtual report_subview report_subview { get; set; }
        public string scheduling_name { get; set; }
    }
}
