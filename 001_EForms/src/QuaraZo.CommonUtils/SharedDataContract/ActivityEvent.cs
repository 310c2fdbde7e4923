using System;

namespace QuaraZo.CommonUtils.SharedDataContract
{
    /// <summary>
    /// A notification that the directory server (LFDS) posts to the web application when something happened to an
    /// account it manages (JSON, read by the LFDS notification controller).
    /// </summary>
    public class ActivityEvent
    {
        /// <summary>A sign-out at the directory server (the single sign-on session ended).</summary>
        public const string SignOut = "SignOut";
        /// <summary>The account was disabled.</summary>
        public const string AccountDisabled = "AccountDisabled";
        /// <summary>The account was deleted.</summary>
        public const string AccountDeleted = "AccountDeleted";
        /// <summary>The account's password was changed or reset.</summary>
        public const string PasswordChanged = "PasswordChanged";

        /// <summary>What happened: one of the constants of this class (or another activity, which the web application ignores).</summary>
        public string EventType { get; set; }

        /// <summary>The SID of the account it happened to (its directory server SID, or its own for a Windows account).</summary>
        public string Sid { get; set; }

        /// <summary>The account's name, for the log.</summary>
        public string AccountName { get; set; }

        /// <summary>When it happened (UTC).</summary>
        public DateTime? Time { get; set; }
    }
}
