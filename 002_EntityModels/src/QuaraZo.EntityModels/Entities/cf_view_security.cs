/*
 * Maps a cf_view_security row, an int user_group_id and type, reached from a view through
 * cf_view_profile_by_bp.cf_view_security.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_view_security")]
    public partial class cf_view_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int user_group_id { get; set; }
        public int type { get; set; }
    }
}
