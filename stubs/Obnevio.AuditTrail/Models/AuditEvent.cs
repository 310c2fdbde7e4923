// Stand-in for the base of the audit events of the maker's audit trail client library (Obnevio.AuditTrail.Models),
// which cannot be had here. The events are plain data: the product's own auditing code
// (Forms.Auditing: FormsAuditEventFactory, the Record/RecordFailure extensions) fills and records them.
using System;

namespace Obnevio.AuditTrail.Models
{
    /// <summary>
    /// An event for the audit trail: who caused it, from which client, and when.
    /// </summary>
    public abstract class AuditEvent
    {
        /// <summary>The user agent of the request that caused the event.</summary>
        public string UserAgent { get; set; }

        /// <summary>The name of the user who caused the event.</summary>
        public string UserName { get; set; }

        /// <summary>When the event happened (UTC).</summary>
        public DateTime EventTime { get; set; } = DateTime.UtcNow;

        /// <summary>The action the event is part of: the events of one action (one request, a bulk change) share it.</summary>
        public Guid? ActionId { get; set; }
    }
}
