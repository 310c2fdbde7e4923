/*
 * Converts a draft form submission into business-process data and collects submission uqids for
 * given main instances.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISubmissionRepository : IEntityRepository<cf_submissions>
    {
        void ConvertDraftTypeToBpData(cf_form_submissions Submission);
        IEnumerable<string> GetSubmissionUqidByMainInsts(int[] mainInstIds);
    }
}
