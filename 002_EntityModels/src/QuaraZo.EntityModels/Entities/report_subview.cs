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
        /// <summary>The columns the part shows, its sorts, filter, grouping and summaries, as the report builder saves them (JSON).</summary>
        public string columns { get; set; }
        public string sorts { get; set; }
        public string filter { get; set; }
        public string group_by { get; set; }
        public string aggregations { get; set; }
        /// <summary>Whether the part's date grouping is also by year (none in rows written before the column).</summary>
        public bool? also_by_year { get; set; }
        /// <summary>The part's display style (JSON), as the report builder sends it.</summary>
        public string style_json { get; set; }
    }
}
