namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_bp_dataset_collections")]
    public partial class cf_bp_dataset_collections : IAggregateRoot
    {
        [Key]
        public int collection_id { get; set; }
        public int? parent_collection_id { get; set; }
    }
}
