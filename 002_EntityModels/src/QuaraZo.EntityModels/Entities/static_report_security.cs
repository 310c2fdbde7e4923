/*
 * Entity for the static_report_security table holding a user or group identifier string,
 * user_group_sid, with an integer type beside it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("static_report_security")]
    public partial class static_report_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string user_group_sid { get; set; }
        public int type { get; set; }
    }
}
