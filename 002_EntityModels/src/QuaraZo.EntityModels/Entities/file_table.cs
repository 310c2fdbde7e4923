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
        public string file_name { get; set; }
    }
}
