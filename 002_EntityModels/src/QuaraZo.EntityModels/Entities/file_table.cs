/*
 * Entity for the file_table table that keeps a stored file's bytes in file_data. Beside the
 * integer key it holds a Guid, the file name, content type, size, creator id and creation date.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("file_table")]
    public partial class file_table : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public Guid unique_id { get; set; }
        public string file_name { get; set; }
        public string content_type { get; set; }
        public int created_by { get; set; }
        public DateTime date_created { get; set; }
        public byte[] file_data { get; set; }
        public int file_size { get; set; }
    }
}
