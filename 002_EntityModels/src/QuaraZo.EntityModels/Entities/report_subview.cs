namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("report_subview")]
    public partial class report_subview : IAggregateRoot
    {
        public report_subview()
        {
            this.cf_bp_chart_config = new HashSet<cf_bp_chart_config>();
        }

        [Key]
        public int subview_id { get; set; }
        public virtual ICollection<cf_bp_chart_config> cf_bp_chart_config { get; set; }
        public int type { get; set; }
        public int view_id { get; set; }
    }
}
