/*
 * A named business rule holding its script text, as a row of business_rule.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("business_rule")]
    public partial class business_rule : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// A deleted rule keeps its row, marked by this flag.
        /// </summary>
        public bool is_deleted { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Nullable, so a rule may belong to no team.
        /// </summary>
        public int? team_id { get; set; }
        public string script { get; set; }
    }
}
