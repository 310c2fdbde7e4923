using System;
using System.Net;
using System.Text;
using E_Forms.Infrastructure;
using Forms.Persistence.EntityFramework.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obnevio.AuditTrail.Models;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;

namespace Forms.Auditing.Service
{
    /// <summary>
    /// Sends the forms audit events to the audit trail: the server whose address is the Forms option
    /// <c>AuditTrailURL</c> (cf_options, the server's own row). With no address set, the audit event logger is
    /// off and the callers record nothing. Each event goes to that address as one JSON request (POST): its type,
    /// whether the action succeeded, the error it failed with, and the event's own values.
    /// </summary>
    public class FormsAuditingService
    {
        private static readonly FormsAuditingService _Current = new FormsAuditingService();

        /// <summary>The service.</summary>
        public static FormsAuditingService Current
        {
            get { return _Current; }
        }

        /// <summary>The address of the audit trail (OptionRepository.GetAuditTrailURL), read at each call; null when none is set.</summary>
        public string AuditTrailUrl
        {
            get
            {
                using (OptionRepository options = new OptionRepository(FormsAppContext.Current))
                {
                    string url = options.GetAuditTrailURL();
                    return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
                }
            }
        }

        /// <summary>Whether audit events are recorded: an audit trail address is set.</summary>
        public bool AuditEventLoggerEnabled
        {
            get { return AuditTrailUrl != null; }
        }

        /// <summary>
        /// Sends the event to the audit trail. An audit trail that cannot be reached does not fail the action
        /// that was audited: the error is logged.
        /// </summary>
        /// <param name="auditEvent">The event.</param>
        /// <param name="success">Whether the audited action succeeded.</param>
        /// <param name="errorCode">The error the action failed with (failures only).</param>
        public void Record(AuditEvent auditEvent, bool success, FormsErrorCode? errorCode = null)
        {
            string url = AuditTrailUrl;
            if (url == null || auditEvent == null)
            {
                return;
            }
            string body = JsonConvert.SerializeObject(new
            {
                EventType = auditEvent.GetType().Name,
                Result = success ? "Success" : "Failure",
                ErrorCode = success ? null : errorCode,
                Event = auditEvent
            }, new StringEnumConverter());
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    client.UploadString(url, "POST", body);
                }
            }
            catch (WebException ex)
            {
                FormsLoggingService.Current.LogError("Audit event " + auditEvent.GetType().Name + " was not recorded: " + ex.Message, nameof(FormsAuditingService));
            }
        }
    }
}
