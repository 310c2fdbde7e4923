namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A variable of a process that belongs to a collection (a kind of cf_bp_dataset).
    /// </summary>
    [Table("cf_bp_collection_attributes")]
    public partial class cf_bp_collection_attributes : cf_bp_dataset
    {
        public virtual cf_bp_dataset_collections cf_bp_dataset_collections { get; set; }
        public int collection_id { get; set; }
    }
}
