/*
 * Defines one transition of a process from source_step_id to target_step_id. It carries a name,
 * priority text, a formula id and JSON definition and style, and exposes is_default as IsDefault.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_transitions")]
    public partial class cf_bp_transitions : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int dataset_typed_formula_id { get; set; }
        public string definition_json { get; set; }
        public int is_default { get; set; }
        public string name { get; set; }
        public string priority { get; set; }
        public int process_id { get; set; }
        public int source_step_id { get; set; }
        public string style_json { get; set; }
        public int target_step_id { get; set; }

        /// <summary>Column is_default read and written as a flag.</summary>
        [NotMapped]
        public bool IsDefault
        {
            // Reads true only for 1 and writes 1 or 0. For example, a stored 5 reads false, and
            // becomes 0 once IsDefault is set to false.
            get { return this.is_default == 1; }
            set { this.is_default = value ? 1 : 0; }
        }
    }
}
