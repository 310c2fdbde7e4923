namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>A query-string (signature) access id of a user for the Web API, with its encrypted secret.</summary>
    [Table("cf_api_query_string_auth")]
    public partial class cf_api_query_string_auth : IAggregateRoot
    {
        [Key]
        public int query_string_auth_id { get; set; }
        public int user_id { get; set; }
        public string access_id { get; set; }
        public string secret { get; set; }
        public bool query_string_auth_is_activated { get; set; }
        public DateTime date_created { get; set; }
        public DateTime? date_updated { get; set; }
    }
}
