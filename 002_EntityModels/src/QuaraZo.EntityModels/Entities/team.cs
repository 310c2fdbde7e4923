/*
 * Entity for the teams table, whose class name is singular: a tenant's team with a name,
 * description, TeamSettings value, creation and update dates, creator and updater snapshots, and a
 * soft-delete flag. Its members and roles are two collections that the constructor starts as empty
 * HashSets.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("teams")]
    public partial class team : IAggregateRoot
    {
        public team()
        {
            this.team_member = new HashSet<team_member>();
            this.team_role = new HashSet<team_role>();
        }

        [Key]
        public int id { get; set; }
        public virtual cf_tenants cf_tenants { get; set; }
        public virtual cf_user_snapshot cf_updated_by_usersnapshot { get; set; }
        public virtual cf_user_snapshot creator_snapshot { get; set; }
        public DateTime date_created { get; set; }
        public DateTime date_updated { get; set; }
        public string description { get; set; }
        public bool is_deleted { get; set; }
        public string name { get; set; }
        public TeamSettings settings { get; set; }
        public virtual ICollection<team_member> team_member { get; set; }
        public virtual ICollection<team_role> team_role { get; set; }
        public int tenant_id { get; set; }
        /// <summary>
        /// This is nullable, unlike tenant_id, so a team may have no updater snapshot id.
        /// </summary>
        public int? updated_by_snapshotid { get; set; }
    }
}
