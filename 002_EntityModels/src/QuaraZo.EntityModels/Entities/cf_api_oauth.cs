namespace QuaraZo.EntityModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>An OAuth consumer (an application) that a user registered for the Web API: its id and encrypted secret.</summary>
    [Table("cf_api_oauth")]
    public partial class cf_api_oauth : IAggregateRoot
    {
        [Key]
        public int oauth_id { get; set; }
        public int user_id { get; set; }
        public string consumer_id { get; set; }
        public string consumer_secret { get; set; }
        public string consumer_name { get; set; }
        public ConsumerType consumer_type { get; set; }
        public string contact_email { get; set; }
        public bool oauth_is_activated { get; set; }
        public bool xauth_is_allowed { get; set; }
        public DateTime date_created { get; set; }
        public DateTime? date_updated { get; set; }
    }
}
