namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// The trigger of a scheduled report: the routing engine keeps one for each active schedule, with the time it runs next.
    /// </summary>
    [Table("email_report_timer")]
    public partial class email_report_timer : IAggregateRoot
    {
        [Key]
        public int timer_id { get; set; }
        public int scheduling_id { get; set; }
        [ForeignKey("scheduling_id")]
        public virtual report_email_scheduling report_email_scheduling { get; set; }
        /// <summary>When the report is sent next (UTC); null when its schedule has no run left.</summary>
        public DateTime? next_trigger_time { get; set; }
        /// <summary>When the report was last sent (UTC).</summary>
        public DateTime? last_trigger_time { get; set; }
    }
}
