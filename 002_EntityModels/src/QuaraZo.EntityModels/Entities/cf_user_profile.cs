namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_user_profile")]
    public partial class cf_user_profile : IAggregateRoot
    {
        [Key]
        public string sid { get; set; }
        public string inbox_settings_json { get; set; }
        public string manage_sortby { get; set; }
        public string mobile_inbox_settings { get; set; }
        public string process_metrics_info { get; set; }
    }
}
