using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Forms.Auditing.Model;
using Obnevio.AuditTrail.Models;
using Obnevio.AuditTrail.Models.V1.Forms;

namespace Forms.Auditing.Event
{
    /// <summary>
    /// Makes the forms audit events: each from the request's user agent, the identity of the user who acted
    /// and the values of the action. A *Bulk method makes one event for each item of the action.
    /// Record them with AuditEventExtension.
    /// </summary>
    public static class FormsAuditEventFactory
    {
        /// <summary>A new event of the user (by the identity's name) with the user agent, happening now.</summary>
        private static T New<T>(string userAgent, IIdentity identity) where T : AuditEvent, new()
        {
            return new T { UserAgent = userAgent, UserName = identity?.Name };
        }

        public static BusinessProcessChangeErrorMessages BusinessProcessChangeErrorMessages(string userAgent, IIdentity identity, int? processId, string processName)
        {
            BusinessProcessChangeErrorMessages e = New<BusinessProcessChangeErrorMessages>(userAgent, identity);
            e.ProcessId = processId;
            e.ProcessName = processName;
            return e;
        }

        public static ParticipantAdd ParticipantAdd(string userAgent, IIdentity identity, UploadCsvFile uploadCsvFile = UploadCsvFile.False)
        {
            ParticipantAdd e = New<ParticipantAdd>(userAgent, identity);
            e.UploadCsvFile = uploadCsvFile == UploadCsvFile.True;
            return e;
        }

        public static IEnumerable<ParticipantAdd> ParticipantAddBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts, UploadCsvFile uploadCsvFile = UploadCsvFile.False)
        {
            return accounts.Select(a =>
            {
                ParticipantAdd e = ParticipantAdd(userAgent, identity, uploadCsvFile);
                e.AccountName = a.Name;
                e.AccountDisplayName = a.DisplayName;
                e.AccountEmail = a.Email;
                e.AccountSid = a.Sid;
                return e;
            }).ToList();
        }
    }
}
