using QuaraZo.EntityModels;

namespace FormsModel.DomainServices
{
    /// <summary>An answer given to a task through a direct-approval link of its e-mail: by the user the link was sent to.</summary>
    public class DirectApprovalItem : EmailApprovalItem
    {
        /// <summary>The user who answers (the link's user), as last recorded.</summary>
        public cf_user_snapshot User { get; set; }

        /// <summary>Whether the answer came from a button of the e-mail (a link), not from a reply.</summary>
        public bool ViaEmailButton { get; set; }
    }
}
