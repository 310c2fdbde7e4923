using QuaraZo.CommonUtils.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IWorkerInstanceToResumeRepository : IEntityRepository<cf_bp_worker_instnc_to_resume>, IDisposable
    {
        /// <summary>
        /// Delete a worker resume and copy its data to an archive record.
        /// The caller should further copy unique info into the archive.
        /// </summary>
        /// <param name="resume"></param>
        /// <returns></returns>
        cf_bp_worker_instnc_to_resume_archive ArchiveAndDeleteWorkerResume(
            cf_bp_worker_instnc_to_resume resume, WorkerResumeArchiveReason reason, 
            cf_user_snapshot archivedBy = null, cf_submissions submission = null, int retryCount = 0, bool commitChanges = true);

        /// <summary>
        /// Takes no retryCount or commitChanges, unlike ArchiveAndDeleteWorkerResume above.
        /// </summary>
        cf_bp_worker_instnc_to_resume_archive ArchiveWorkerResume(cf_bp_worker_instnc_to_resume resume, WorkerResumeArchiveReason archiveReason, cf_user_snapshot archivedBy = null, cf_submissions submission = null);

        /// <summary>
        /// Verification details come back through lfException as well as the return value, so
        /// callers must inspect both.
        /// </summary>
        cf_bp_worker_instnc_to_resume GetandVerifyWorkerInstanceToResume(string resumeId, int userId, out LFFormsException lfException);

        /// <summary>
        /// includeProperties is params, so it may be omitted. Navigation names are strings and are
        /// not checked at compile time.
        /// </summary>
        IEnumerable<cf_bp_worker_instnc_to_resume> FilterWorkerResumes(Expression<Func<cf_bp_worker_instnc_to_resume, bool>> filter, params string[] includeProperties);

        bool CheckAuthority(cf_bp_worker_instnc_to_resume wr, int userId);
    }
}
