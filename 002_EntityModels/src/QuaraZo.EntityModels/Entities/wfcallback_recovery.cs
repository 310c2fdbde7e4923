/*
 * Entity for the wfcallback_recovery table, keyed by a Guid and pointing at a submission by
 * submission_id; it has the same shape as submission_recovery.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("wfcallback_recovery")]
    public partial class wfcallback_recovery : IAggregateRoot
    {
        [Key]
        public Guid unique_id { get; set; }
        public int submission_id { get; set; }
    }
}
