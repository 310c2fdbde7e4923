/*
 * Reads the archive records that tie worker instances to a resume id. One query returns the
 * submission of the earliest-archived record that has one, and another returns the records that
 * match a caller's filter, with the named related entities loaded.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class WorkerInstanceToResumeArchiveRepository : BaseRepository<cf_bp_worker_instnc_to_resume_archive>, IWorkerInstanceToResumeArchiveRepository
    {
        public WorkerInstanceToResumeArchiveRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>The first submission that completed the task, from its archive records.</summary>
        public cf_submissions GetFirstCompletedSubmissionFromResumeId(string resumeId)
        {
            // Records without a submission are skipped. Ascending archive date puts the earliest
            // first. Returns null when no record matches.
            return All.Where(a => a.resume_id == resumeId && a.cf_submissions != null)
                .OrderBy(a => a.archive_date)
                .Select(a => a.cf_submissions)
                .FirstOrDefault();
        }

        public IEnumerable<cf_bp_worker_instnc_to_resume_archive> FilterWorkerResumeArchives(Expression<Func<cf_bp_worker_instnc_to_resume_archive, bool>> filter, params string[] includeProperties)
        {
            IQueryable<cf_bp_worker_instnc_to_resume_archive> query = Set;
            foreach (var include in includeProperties)
            {
                // Each name eager-loads one navigation property. Passing no names loads none.
                query = query.Include(include);
            }
            // ToList runs the query here, so the caller gets loaded results rather than a deferred
            // query.
            return query.Where(filter).ToList();
        }
    }
}
