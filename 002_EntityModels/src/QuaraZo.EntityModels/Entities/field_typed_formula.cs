namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("field_typed_formula")]
    public partial class field_typed_formula : IAggregateRoot
    {
        public field_typed_formula()
        {
            this.operands = new HashSet<member>();
            this.populated_fields = new HashSet<cf_fields>();
        }

        [Key]
        public int id { get; set; }
        public string expression { get; set; }
        public virtual ICollection<member> operands { get; set; }
        public string order { get; set; }
        public string parsed_expression { get; set; }
        public virtual ICollection<cf_fields> populated_fields { get; set; }
    }
}
