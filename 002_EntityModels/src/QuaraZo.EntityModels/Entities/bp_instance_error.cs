/*
 * An error message recorded at a time against a business process or one of its instances, as a row
 * of bp_instance_error.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("bp_instance_error")]
    public partial class bp_instance_error : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        /// <summary>
        /// Both ids are nullable, so a row may name neither the process nor the instance.
        /// </summary>
        public int? bp_id { get; set; }
        public int? bp_instance_id { get; set; }
        public DateTime date { get; set; }
        public string message { get; set; }
    }
}
