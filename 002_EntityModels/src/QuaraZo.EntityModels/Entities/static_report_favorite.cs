/*
 * Entity for the static_report_favorite table recording a user's favorite by plain sr_id and
 * user_id integers, with no navigations.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("static_report_favorite")]
    public partial class static_report_favorite : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int sr_id { get; set; }
        public int user_id { get; set; }
    }
}
