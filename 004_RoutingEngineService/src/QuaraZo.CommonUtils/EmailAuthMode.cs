namespace QuaraZo.CommonUtils
{
    /// <summary>How the approval mailbox signs in (EmailParam.ApprovalAuthMode).</summary>
    public enum EmailAuthMode
    {
        /// <summary>With the mailbox's user name and password (any IMAP server).</summary>
        ClientAuth = 0,
        /// <summary>With an OAuth 2.0 access token of the mailbox's Microsoft 365 tenant.</summary>
        MS365Auth = 1
    }
}
