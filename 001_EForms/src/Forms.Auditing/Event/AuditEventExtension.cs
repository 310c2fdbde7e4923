using System.Collections.Generic;
using Forms.Auditing.Service;
using Obnevio.AuditTrail.Models;
using QuaraZo.CommonUtils.Exceptions;

namespace Forms.Auditing.Event
{
    /// <summary>
    /// Records the audit events that FormsAuditEventFactory makes, in the audit trail (FormsAuditingService),
    /// as the outcome of the action they describe: a success, or a failure with its error.
    /// </summary>
    public static class AuditEventExtension
    {
        /// <summary>Records the event as a success.</summary>
        public static void Record<T>(this T auditEvent) where T : AuditEvent
        {
            FormsAuditingService.Current.Record(auditEvent, true);
        }

        /// <summary>Records each event (of a bulk action) as a success.</summary>
        public static void Record<T>(this IEnumerable<T> auditEvents) where T : AuditEvent
        {
            foreach (T auditEvent in auditEvents)
            {
                FormsAuditingService.Current.Record(auditEvent, true);
            }
        }

        /// <summary>Records the event as a failure with the error.</summary>
        public static void RecordFailure<T>(this T auditEvent, FormsErrorCode? errorCode = null) where T : AuditEvent
        {
            FormsAuditingService.Current.Record(auditEvent, false, errorCode);
        }

        /// <summary>Records each event (of a bulk action) as a failure with the error.</summary>
        public static void RecordFailure<T>(this IEnumerable<T> auditEvents, FormsErrorCode? errorCode = null) where T : AuditEvent
        {
            foreach (T auditEvent in auditEvents)
            {
                FormsAuditingService.Current.Record(auditEvent, false, errorCode);
            }
        }

        /// <summary>Records the event as a failure when there is an error, else as a success.</summary>
        public static void RecordSuccessOrFailure<T>(this T auditEvent, FormsErrorCode? errorCode) where T : AuditEvent
        {
            FormsAuditingService.Current.Record(auditEvent, errorCode == null, errorCode);
        }

        /// <summary>Records each event (of a bulk action) as a failure when there is an error, else as a success.</summary>
        public static void RecordSuccessOrFailure<T>(this IEnumerable<T> auditEvents, FormsErrorCode? errorCode) where T : AuditEvent
        {
            foreach (T auditEvent in auditEvents)
            {
                FormsAuditingService.Current.Record(auditEvent, errorCode == null, errorCode);
            }
        }
    }
}
