/*
 * Entity for the report_email_scheduling_favorite table recording that a user marked a schedule as
 * a favorite, by plain scheduling_id and user_id integers without navigations.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("report_email_scheduling_favorite")]
    public partial class report_email_scheduling_favorite : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int scheduling_id { get; set; }
        public int user_id { get; set; }
    }
}
