/*
 * Entity for the round_robin_distribution table pairing a process_id and a step_id under an
 * integer key, with no navigation properties.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("round_robin_distribution")]
    public partial class round_robin_distribution : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int process_id { get; set; }
        public int step_id { get; set; }
    }
}
