/*
 * Stores a named repository connection profile owned by one process: server, repository, user
 * name, password, an SSL switch and an optional scheduling id. cf_bp_processes reaches it through
 * a single navigation.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_lfrepo_profiles")]
    public partial class cf_bp_lfrepo_profiles : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        public string password { get; set; }
        public int process_id { get; set; }
        public string repository { get; set; }
        public int? scheduling_id { get; set; }
        public string server { get; set; }
        public bool ssl { get; set; }
        public string username { get; set; }
    }
}
