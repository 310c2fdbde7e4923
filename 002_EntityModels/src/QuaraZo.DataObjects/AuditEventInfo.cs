using System;
using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// What the audit trail records about the request that caused an event.
    /// </summary>
    [DataContract]
    public class AuditEventInfo
    {
        /// <summary>The browser or client of the request.</summary>
        [DataMember]
        public string UserAgent { get; set; }

        /// <summary>The user's action the event belongs to.</summary>
        [DataMember]
        public Guid? ActionId { get; set; }

        /// <summary>The server that handled the request.</summary>
        [DataMember]
        public string ServerName { get; set; }
    }
}
