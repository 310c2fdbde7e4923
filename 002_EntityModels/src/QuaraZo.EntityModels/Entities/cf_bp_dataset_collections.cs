namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A collection of a process (a kind of cf_bp_dataset), inside its parent collection when it has one.
    /// </summary>
    [Table("cf_bp_dataset_collections")]
    public partial class cf_bp_dataset_collections : cf_bp_dataset
    {
        public int? parent_collection_id { get; set; }
    }
}
