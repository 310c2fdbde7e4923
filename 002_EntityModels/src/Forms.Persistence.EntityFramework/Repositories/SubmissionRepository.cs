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

        /// <summary>Turns a draft into submitted process data.</summary>
        public void ConvertDraftTypeToBpData(cf_form_submissions Submission)
        {
            Submission.IsDraft = false;
        }

        /// <summary>The unique ids of the submissions of the given main instances (their routing requests are filed under them).</summary>
        public IEnumerable<string> GetSubmissionUqidByMainInsts(int[] mainInstIds)
        {
            return All.Where(s => s.bp_instance_id.HasValue && mainInstIds.Contains(s.bp_instance_id.Value))
                .Select(s => s.unique_id.ToString())
                .ToList();
        }
    }
}
