namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A user or a group (type: a SecurityAccountType) that may use a global repository profile.
    /// </summary>
    [Table("global_lfrepo_profile_security")]
    public partial class global_lfrepo_profile_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int profile_id { get; set; }
        [ForeignKey("profile_id")]
        public virtual global_lfrepo_profiles global_lfrepo_profiles { get; set; }
        public int user_group_id { get; set; }
        public int type { get; set; }
        public string rdname { get; set; }
    }
}
