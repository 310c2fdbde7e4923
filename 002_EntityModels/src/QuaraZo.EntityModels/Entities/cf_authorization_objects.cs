/*
 * Maps the cf_authorization_objects table: a numeric key paired with a string authorization object
 * id, with no navigation to other entities.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_authorization_objects")]
    public partial class cf_authorization_objects : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string authorization_object_id { get; set; }
    }
}
