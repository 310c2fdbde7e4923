/*
 * Maps a cf_templates row: a subject and body stored under an integer id, told apart by an integer
 * templates_type.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_templates")]
    public partial class cf_templates : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int templates_type { get; set; }
        public string body { get; set; }
        public string subject { get; set; }
    }
}
