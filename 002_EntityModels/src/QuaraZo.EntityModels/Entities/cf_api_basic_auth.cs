namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>A basic-authentication access id of a user for the Web API, with its encrypted key.</summary>
    [Table("cf_api_basic_auth")]
    public partial class cf_api_basic_auth : IAggregateRoot
    {
        [Key]
        public int basic_auth_id { get; set; }
        public int user_id { get; set; }
        public string basic_auth_access_id { get; set; }
        public string basic_auth_access_key { get; set; }
        public bool basic_auth_is_activated { get; set; }
        public DateTime date_created { get; set; }
        public DateTime? date_updated { get; set; }
    }
}
