namespace QuaraZo.EntityModels
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A user or a group (type: a SecurityAccountType) that may use an external database (data source) in the processes it designs.
    /// </summary>
    [Table("cf_external_database_security")]
    public partial class cf_external_database_security : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public int database_id { get; set; }
        public int user_group_id { get; set; }
        public int type { get; set; }
        public string rdname { get; set; }
    }
}
