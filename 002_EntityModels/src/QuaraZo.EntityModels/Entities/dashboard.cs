/*
 * Maps a dashboard row: a named dashboard of a DashboardType with a bp_id, a cf_business_processes
 * link and its dashboard_security rows.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("dashboard")]
    public partial class dashboard : IAggregateRoot
    {
        public dashboard()
        {
            // Starts the security collection empty so rows can be added to a new dashboard.
            this.dashboard_security = new HashSet<dashboard_security>();
        }

        [Key]
        public int id { get; set; }
        public int bp_id { get; set; }
        public virtual cf_business_processes cf_business_processes { get; set; }
        public virtual ICollection<dashboard_security> dashboard_security { get; set; }
        public string name { get; set; }
        public DashboardType type { get; set; }
    }
}
