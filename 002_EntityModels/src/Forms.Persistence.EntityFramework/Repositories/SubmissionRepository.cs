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
            Submission.submission_type = (short)SubmissionType.BPData;
        }

        /// <summary>The unique ids of the submissions of the given main instances.</summary>
        public IEnumerable<string> GetSubmissionUqidByMainInsts(int[] mainInstIds)
        {
            return All.Where(s => s.bp_main_instance_id.HasValue && mainInstIds.Contains(s.bp_main_instance_id.Value))
                .Select(s => s.unique_id.ToString())
                .ToList();
        }
    }
}
