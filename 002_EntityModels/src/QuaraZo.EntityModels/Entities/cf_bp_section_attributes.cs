namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A variable of a process that belongs to no collection (a kind of cf_bp_dataset).
    /// </summary>
    [Table("cf_bp_section_attributes")]
    public partial class cf_bp_section_attributes : cf_bp_dataset
    {
    }
}
