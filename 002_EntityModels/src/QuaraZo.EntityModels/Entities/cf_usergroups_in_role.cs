/*
 * Maps a cf_usergroups_in_role row: a cf_usergroups group given a cf_roles role, with the update
 * time, a nullable bizprocess_applied value and a cf_user_snapshot.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_usergroups_in_role")]
    public partial class cf_usergroups_in_role : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int? bizprocess_applied { get; set; }
        public virtual cf_user_snapshot cf_user_snapshot { get; set; }
        public virtual cf_usergroups cf_usergroups { get; set; }
        public DateTime date_updated { get; set; }
        public int group_id { get; set; }
        /// <summary>
        /// Nullable, so a row may hold no role; group_role_id is a separate int column.
        /// </summary>
        public int? role_id { get; set; }
        public virtual cf_roles cf_roles { get; set; }
        public int group_role_id { get; set; }
    }
}
