using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace Forms.Auditing.Service
{
    /// <summary>
    /// Keeps the record of the web sessions: each sign-in and sign-out of a user, with its session and time, is
    /// written to the forms log (the audit trail's events are sent by <see cref="FormsAuditingService"/>).
    /// </summary>
    public class FormsSessionAuditingService
    {
        private static readonly FormsSessionAuditingService _Current = new FormsSessionAuditingService();

        /// <summary>The service.</summary>
        public static FormsSessionAuditingService Current
        {
            get { return _Current; }
        }

        /// <summary>Records that the user <paramref name="userId"/> signed in, opening the session <paramref name="authCode"/>, at <paramref name="time"/> (UTC).</summary>
        public void AuditUserLogin(IEntityContext context, int userId, string authCode, DateTime time)
        {
            Write(context, "signed in", userId, authCode, time);
        }

        /// <summary>Records that the user <paramref name="userId"/> signed out of the session <paramref name="authCode"/> at <paramref name="time"/> (UTC).</summary>
        public void AuditUserLogout(IEntityContext context, int userId, string authCode, DateTime time)
        {
            Write(context, "signed out", userId, authCode, time);
        }

        private static void Write(IEntityContext context, string what, int userId, string authCode, DateTime time)
        {
            // The "u" format prints the time as given, with a trailing "Z", and does not convert
            // it, so callers must pass UTC.
            string message = string.Format(CultureInfo.InvariantCulture, "User {0} {1} (session {2}) at {3:u}", userId, what, Fingerprint(authCode), time);
            FormsLoggingService.Current.LogInfo(context, message, nameof(FormsSessionAuditingService));
        }

        /// <summary>
        /// The log gets a fingerprint instead of the session code. It is the first 8 bytes of the
        /// code's SHA-256 as 16 hex digits, so every entry of one session shows the same text. A
        /// null code gives an empty text.
        /// </summary>
        private static string Fingerprint(string authCode)
        {
            if (authCode == null)
                return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(authCode));
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            }
        }
    }
}
