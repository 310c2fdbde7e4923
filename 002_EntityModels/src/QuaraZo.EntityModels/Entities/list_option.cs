/*
 * Entity for the list_option table declaring only its integer key; list holds these rows in a
 * collection.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("list_option")]
    public partial class list_option : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
    }
}
