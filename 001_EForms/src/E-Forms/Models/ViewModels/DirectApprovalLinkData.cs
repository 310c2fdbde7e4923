namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// What an approval e-mail's direct-approval link carries (as JSON, encrypted with LFEncryptionProvider, in its "m"
    /// parameter): the button it presses, the task, and the user it was sent to.
    /// </summary>
    public class DirectApprovalLinkData
    {
        /// <summary>The text of the task's button the link presses.</summary>
        public string Action { get; set; }

        /// <summary>The name of the user the e-mail was sent to, as the page greets it.</summary>
        public string DisplayName { get; set; }

        public string TaskName { get; set; }

        /// <summary>The SID of the user the e-mail was sent to, who acts on the task.</summary>
        public string UserSid { get; set; }
    }
}
