namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A submission made without a form (a data step of a business process): the step it was made at and its process.
    /// </summary>
    [Table("cf_data_submissions")]
    public partial class cf_data_submissions : cf_submissions
    {
        public virtual cf_bp_steps cf_bp_steps { get; set; }
        public int process_id { get; set; }
        public int step_id { get; set; }
    }
}
