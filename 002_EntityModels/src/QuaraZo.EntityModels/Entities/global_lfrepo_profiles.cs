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
        }

        [Key]
        public int profile_id { get; set; }
        public virtual ICollection<cf_business_processes> cf_business_processes { get; set; }
        public string name { get; set; }
        public string password { get; set; }
        public string repository { get; set; }
        public string server { get; set; }
        public string ssl { get; set; }
        public string username { get; set; }
    }
}
