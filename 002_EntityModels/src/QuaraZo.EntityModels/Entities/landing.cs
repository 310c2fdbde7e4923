/*
 * Entity for the landing table: a record with a name, a friendly name and its content as a JSON
 * string, keyed by landing_id.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("landing")]
    public partial class landing : IAggregateRoot
    {
        [Key]
        public int landing_id { get; set; }
        public string friendly_name { get; set; }
        public string json_data { get; set; }
        public string name { get; set; }
    }
}
