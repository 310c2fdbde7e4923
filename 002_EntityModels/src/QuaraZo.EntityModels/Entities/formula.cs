/*
 * Entity for the formula table holding an expression string and its parsed form by integer key;
 * field_typed_formula derives from it.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("formula")]
    public partial class formula : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string expression { get; set; }
        public string parsed_expression { get; set; }
    }
}
