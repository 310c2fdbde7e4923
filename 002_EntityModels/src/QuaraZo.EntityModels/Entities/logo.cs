/*
 * Entity for the logo table linking a logo key and a Guid to a stored file through the file_table
 * navigation.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("logo")]
    public partial class logo : IAggregateRoot
    {
        [Key]
        public int logo_id { get; set; }
        public virtual file_table file_table { get; set; }
        public Guid unique_id { get; set; }
    }
}
