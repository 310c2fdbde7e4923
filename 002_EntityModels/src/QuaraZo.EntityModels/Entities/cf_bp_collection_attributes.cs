namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_collection_attributes")]
    public partial class cf_bp_collection_attributes : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public string attribute_name { get; set; }
        public string attribute_type { get; set; }
        public virtual cf_bp_dataset_collections cf_bp_dataset_collections { get; set; }
    }
}
