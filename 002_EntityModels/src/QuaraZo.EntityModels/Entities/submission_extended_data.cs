/*
 * Entity for the submission_extended_data table that maps only an integer key and a choice string.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("submission_extended_data")]
    public partial class submission_extended_data : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string choice { get; set; }
    }
}
