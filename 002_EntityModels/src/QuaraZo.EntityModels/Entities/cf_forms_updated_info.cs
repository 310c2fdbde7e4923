namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>When a page of a form's designer (FormPageType) was last saved, and by whom: one row a form and page.</summary>
    [Table("cf_forms_updated_info")]
    public partial class cf_forms_updated_info : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int form_id { get; set; }
        public virtual cf_forms cf_forms { get; set; }
        public short page_type { get; set; }
        public DateTime? updated_date { get; set; }
        public int? updated_by_snapshot_id { get; set; }
    }
}
