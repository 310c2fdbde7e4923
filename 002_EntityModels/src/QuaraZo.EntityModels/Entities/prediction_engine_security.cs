/*
 * Entity for the prediction_engine_security table linking an integer key to a Guid engine_id, the
 * same key type prediction_engines uses.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("prediction_engine_security")]
    public partial class prediction_engine_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public Guid engine_id { get; set; }
    }
}
