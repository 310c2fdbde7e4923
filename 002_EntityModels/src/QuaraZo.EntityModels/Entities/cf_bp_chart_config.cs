namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_chart_config")]
    public partial class cf_bp_chart_config : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        /// <summary>The report column the chart's categories come from.</summary>
        public string category_col { get; set; }
        /// <summary>The report column the chart's series come from.</summary>
        public string series_col { get; set; }
        /// <summary>The chart's display options, as JSON.</summary>
        public string chart_options { get; set; }
    }
}
