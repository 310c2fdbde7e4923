namespace FormsModel.DomainServices
{
    /// <summary>
    /// An answer to an approval e-mail, read from the approval mailbox: the task it answers (the resume id of the
    /// message it replies to), the action (the reply's first line), the comment (its next line) and who sent it.
    /// </summary>
    public class EmailApprovalItem
    {
        public string ResumeId { get; set; }

        public string Action { get; set; }

        public string Comment { get; set; }

        public string SubmitterEmail { get; set; }
    }
}
