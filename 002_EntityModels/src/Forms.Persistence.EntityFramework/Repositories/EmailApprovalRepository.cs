using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The answers given from approval e-mails, one record for each task (resume id) that was asked by e-mail.
    /// </summary>
    public class EmailApprovalRepository : BaseRepository<email_approval_to_resume>, IEmailApprovalRepository
    {
        public EmailApprovalRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Adds the record of the task (no action taken yet) unless it is there already.</summary>
        public void CreateIfNotFound(string resumeId)
        {
            if (Find(resumeId) == null)
            {
                Set.Add(new email_approval_to_resume { resume_id = resumeId, action_date = DateTime.UtcNow });
            }
        }

        /// <summary>Records the action the user took from the e-mail, and when.</summary>
        public void UpdateAction(string resumeId, int userId, string action)
        {
            var record = Find(resumeId);
            if (record == null)
            {
                CreateIfNotFound(resumeId);
                record = Set.Local.First(r => r.resume_id == resumeId);
            }
            record.action_name = action;
            record.action_by = userId;
            record.action_date = DateTime.UtcNow;
        }
    }
}
