/*
 * Entity for the submission_recovery table, keyed by a Guid rather than an integer, pointing at a
 * submission by submission_id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("submission_recovery")]
    public partial class submission_recovery : IAggregateRoot
    {
        [Key]
        public Guid unique_id { get; set; }
        public int submission_id { get; set; }
    }
}
