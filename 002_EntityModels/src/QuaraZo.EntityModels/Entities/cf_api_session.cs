/*
 * Holds the Web API details of one session: its API type, OAuth consumer id and token, and a link
 * to the matching cf_sessions record.
 */
namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("cf_api_session")]
    public partial class cf_api_session : IAggregateRoot
    {
        [Key]
        public int sess_id { get; set; }
        public string api_type { get; set; }
        public virtual cf_sessions cf_sessions { get; set; }
        public int oauth_id { get; set; }
        public string oauth_token { get; set; }
    }
}
