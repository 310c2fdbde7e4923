/*
 * Maps a dashboard_security row: an int user_group_id and type with a dash_id and a link to its
 * dashboard.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("dashboard_security")]
    public partial class dashboard_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int user_group_id { get; set; }
        public int type { get; set; }
        public int dash_id { get; set; }
        public virtual dashboard dashboard { get; set; }
    }
}
