/*
 * Entity for the list table holding only its key and a collection of list_option rows, which the
 * constructor starts as an empty HashSet.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("list")]
    public partial class list : IAggregateRoot
    {
        public list()
        {
            this.list_option = new HashSet<list_option>();
        }

        [Key]
        public int id { get; set; }
        public virtual ICollection<list_option> list_option { get; set; }
    }
}
