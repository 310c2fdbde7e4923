/*
 * Entity for the global_lfrepo_profiles table: a named connection profile with server, repository,
 * SSL flag, user name and password. Business processes, steps and security rows point at it
 * through three navigation collections. The constructor starts these empty, so code can add to
 * them before anything is loaded.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("global_lfrepo_profiles")]
    public partial class global_lfrepo_profiles : IAggregateRoot
    {
        public global_lfrepo_profiles()
        {
            this.cf_business_processes = new HashSet<cf_business_processes>();
            this.cf_bp_steps = new HashSet<cf_bp_steps>();
            this.global_lfrepo_profile_security = new HashSet<global_lfrepo_profile_security>();
        }

        /// <summary>
        /// The key is profile_id, and rows of global_lfrepo_profile_security reference it through
        /// their own profile_id.
        /// </summary>
        [Key]
        public int profile_id { get; set; }
        public virtual ICollection<cf_business_processes> cf_business_processes { get; set; }
        /// <summary>The steps (save to the repository) that sign in with this profile.</summary>
        public virtual ICollection<cf_bp_steps> cf_bp_steps { get; set; }
        /// <summary>The users and groups that may use this profile in any business process.</summary>
        public virtual ICollection<global_lfrepo_profile_security> global_lfrepo_profile_security { get; set; }
        public string name { get; set; }
        public string password { get; set; }
        public string repository { get; set; }
        public string server { get; set; }
        public bool ssl { get; set; }
        public string username { get; set; }
    }
}
