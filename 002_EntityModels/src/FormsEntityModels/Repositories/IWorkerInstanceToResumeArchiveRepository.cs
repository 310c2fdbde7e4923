/*
 * Archive repository contract for worker resume records: first completed submission by resume id,
 * and filtering archives while naming related properties to include.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IWorkerInstanceToResumeArchiveRepository : IEntityRepository<cf_bp_worker_instnc_to_resume_archive>, IDisposable
    {
        cf_submissions GetFirstCompletedSubmissionFromResumeId(string resumeId);

        IEnumerable<cf_bp_worker_instnc_to_resume_archive> FilterWorkerResumeArchives(Expression<Func<cf_bp_worker_instnc_to_resume_archive, bool>> filter, params string[] includeProperties);
    }
}
