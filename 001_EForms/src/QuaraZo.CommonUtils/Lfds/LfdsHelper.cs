using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Configuration;
using System.Linq;
using System.Net;
using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.CommonUtils.SharedDataContract;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>Handles the notifications that the directory server (LFDS) posts about its accounts.</summary>
    public interface ILfdsHelper
    {
        /// <summary>Sets the application context the notifications are read and applied in.</summary>
        void Initialize(IEntityContext appContext);

        /// <summary>Whether a notification from <paramref name="ip"/> is accepted.</summary>
        bool CheckActionAllowed(string ip);

        /// <summary>Applies the notification to the web application.</summary>
        void AnalyseNotification(ActivityEvent activityEvent);
    }

    /// <summary>
    /// The LFDS notifications: accepted from the directory server the options name (<see cref="OptionKeys.LFDSServer"/>,
    /// each of its addresses) and from the addresses of the appSetting "LfdsNotificationAllowedIPs" (comma-separated).
    /// A sign-out, a disabled or deleted account and a changed password end the account's sign-ins to the web
    /// application (its sessions are deleted, so its next request must sign in again); other activities are only logged.
    /// </summary>
    public class LfdsHelper : ILfdsHelper
    {
        public const string AllowedIPsSetting = "LfdsNotificationAllowedIPs";

        public static LfdsHelper Current { get; } = new LfdsHelper();

        [ThreadStatic]
        private static IEntityContext _AppContext;

        public void Initialize(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        public bool CheckActionAllowed(string ip)
        {
            IPAddress caller;
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out caller))
            {
                return false;
            }
            var configured = (ConfigurationManager.AppSettings[AllowedIPsSetting] ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
            if (configured.Any(s => { IPAddress a; return IPAddress.TryParse(s, out a) && a.Equals(caller); }))
            {
                return true;
            }
            string server = new OptionRepository(_AppContext).GetLFDSServer();
            if (string.IsNullOrWhiteSpace(server))
            {
                return false;
            }
            try
            {
                return Dns.GetHostAddresses(server.Trim()).Any(a => a.Equals(caller));
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public void AnalyseNotification(ActivityEvent activityEvent)
        {
            FormsLoggingService.Current.LogInfo("LFDS notification " + activityEvent.EventType + " for " + (activityEvent.AccountName ?? activityEvent.Sid), "AnalyseNotification");
            switch (activityEvent.EventType)
            {
                case ActivityEvent.SignOut:
                case ActivityEvent.AccountDisabled:
                case ActivityEvent.AccountDeleted:
                case ActivityEvent.PasswordChanged:
                    EndSignIns(_AppContext, activityEvent.Sid);
                    break;
            }
        }

        /// <summary>
        /// At a sign-out through the directory server (WS-Federation), ends the web application's open sign-ins of the
        /// account the identity's claims name (its SID claims), as the directory server's sign-out notification does.
        /// </summary>
        public void RemoveFromOpenedSessions(IEnumerable<Claim> claims)
        {
            if (claims == null)
            {
                return;
            }
            foreach (var claim in claims.Where(c => c.Type == ClaimTypes.PrimarySid || c.Type == ClaimTypes.Sid).ToList())
            {
                EndSignIns(E_Forms.Infrastructure.FormsAppContext.Current, claim.Value);
            }
        }

        private static void EndSignIns(IEntityContext appContext, string sid)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return;
            }
            var db = appContext.GetPersistenceContext();
            var userIds = db.cf_users.Where(u => u.sid == sid || u.lfds_sid == sid).Select(u => u.user_id).ToList();
            var sessions = db.cf_sessions.Where(s => userIds.Contains(s.user_id)).ToList();
            if (sessions.Count > 0)
            {
                db.cf_sessions.RemoveRange(sessions);
                appContext.Commit();
            }
        }
    }
}
