/*
 * Entity for the prediction_engines table, keyed by a Guid rather than an integer, tying an engine
 * to a bp_id with an enabled flag.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("prediction_engines")]
    public partial class prediction_engines : IAggregateRoot
    {
        [Key]
        public Guid engine_id { get; set; }
        public int bp_id { get; set; }
        public bool is_enabled { get; set; }
    }
}
