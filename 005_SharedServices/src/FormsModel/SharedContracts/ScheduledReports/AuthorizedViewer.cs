namespace FormsModel.SharedContracts
{
    /// <summary>Someone a report is shared with or mailed to: a Forms user (by SID) or an e-mail address.</summary>
    public class AuthorizedViewer
    {
        /// <summary>"u": a user, named by <see cref="SID"/>; "e": an e-mail address, <see cref="Email"/>.</summary>
        public string Type { get; set; }

        public string SID { get; set; }

        public string Email { get; set; }

        /// <summary>Whether the user is a participant (who cannot open reports in Forms).</summary>
        public bool IsParticipant { get; set; }

        /// <summary>Whether the viewer of a schedule's snapshots is also one of its e-mail's receivers.</summary>
        public bool IsDefault { get; set; }
    }
}
