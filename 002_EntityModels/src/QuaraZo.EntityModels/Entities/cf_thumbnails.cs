namespace QuaraZo.EntityModels
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>The thumbnail (a JPEG) of a form, taken by ScreenshotGenerator: at most one a form, keyed by the form.</summary>
    [Table("cf_thumbnails")]
    public partial class cf_thumbnails : IAggregateRoot
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int form_id { get; set; }
        public byte[] thumbnail { get; set; }
    }
}
