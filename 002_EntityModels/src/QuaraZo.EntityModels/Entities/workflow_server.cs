namespace QuaraZo.EntityModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A Workflow server configured for Forms: its host name (the hosts the API trusts and business processes may name).
    /// </summary>
    [Table("workflow_server")]
    public partial class workflow_server : IAggregateRoot
    {
        [Key]
        public int id { get; set; }
        public bool is_deleted { get; set; }
        public string workflow_host { get; set; }
        public bool useSSL { get; set; }
    }
}
