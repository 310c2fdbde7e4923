using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class SubmissionRepository : BaseRepository<cf_submissions>, ISubmissionRepository
    {
        public SubmissionRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Turns a draft into submitted process data: its values are its cf_bp_data then, no draft's (draft_contains), name or e-mail.</summary>
        public void ConvertDraftTypeToBpData(cf_form_submissions Submission)
        {
            Submission.IsDraft = false;
            Submission.draft_contains = Submission.draft_name = Submission.draft_email = null;
        }

        /// <summary>The unique ids of the submissions of the given main instances (their routing requests are filed under them).</summary>
        public IEnumerable<string> GetSubmissionUqidByMainInsts(int[] mainInstIds)
        {
            return All.Where(s => s.bp_instance_id.HasValue && mainInstIds.Contains(s.bp_instance_id.Value))
                .Select(s => s.unique_id.ToString())
                .ToList();
        }
    
        /// <summary>Deletes the drafts (with their data) of the business processes' processes; saved at once.</summary>
        public void DeleteDraftsInProcess(int[] bpIds)
        {
            var processIds = Context.cf_bp_processes.Where(p => bpIds.Contains(p.bp_id ?? 0)).Select(p => p.process_id).ToList();
            var drafts = Context.cf_form_submissions.Where(s => s.IsDraft && s.process_id.HasValue && processIds.Contains(s.process_id.Value)).ToList();
            var draftIds = drafts.Select(s => s.submission_id).ToList();
            Context.cf_bp_data.RemoveRange(Context.cf_bp_data.Where(d => draftIds.Contains(d.submission_id)).ToList());
            Context.cf_form_submissions.RemoveRange(drafts);
            Save();
        }
    }
}
