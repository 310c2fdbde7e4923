using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Data.Entity;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class MainInstanceRepository : BaseRepository<cf_bp_main_instances>, IMainInstanceRepository
    {
        /// <summary>The status of a main instance that is still running.</summary>
        private const int STATUS_RUNNING = 1;

        public MainInstanceRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>Every main instance, read with its process version.</summary>
        public IQueryable<cf_bp_main_instances> AllIncludingProcess
        {
            get { return All.Include(i => i.cf_bp_processes); }
        }

        /// <summary>
        /// Purges the instances and saves at once. Keeping the analytics data deletes only their submission data
        /// (and marks it removed); keeping the submission data deletes only their statistics (the worker history);
        /// keeping neither deletes the instances with all they hold.
        /// </summary>
        public void DeleteMainInstances(int[] mainInstanceIds, bool keepAnalyticsData = false, bool keepSubmissionData = false)
        {
            var instances = All.Where(i => mainInstanceIds.Contains(i.bp_instance_id)).ToList();
            foreach (var instance in instances)
            {
                var workers = Context.cf_bp_worker_instances.Where(w => w.bp_instance_id == instance.bp_instance_id).ToList();
                if (!keepSubmissionData)
                {
                    Context.cf_submissions.RemoveRange(Context.cf_submissions.Where(s => s.bp_instance_id == instance.bp_instance_id));
                    instance.submission_data_removed = true;
                }
                if (!keepAnalyticsData)
                {
                    foreach (var worker in workers)
                    {
                        Context.cf_bp_worker_instance_history.RemoveRange(worker.cf_bp_worker_instance_history);
                    }
                    instance.stats_removed = true;
                }
                if (!keepAnalyticsData && !keepSubmissionData)
                {
                    Context.cf_bp_worker_instances.RemoveRange(workers);
                    Set.Remove(instance);
                }
            }
            Save();
        }

        public int[] GetMainInstanceIdsByBPIds(int[] bpIds)
        {
            return All.Where(i => bpIds.Contains(i.cf_bp_processes.bp_id.Value)).Select(i => i.bp_instance_id).ToArray();
        }

        public int[] GetRunningInstanceIdsByBPIds(int[] bpIds)
        {
            return All.Where(i => bpIds.Contains(i.cf_bp_processes.bp_id.Value) && i.status == STATUS_RUNNING)
                .Select(i => i.bp_instance_id).ToArray();
        }

        /// <summary>The first instance started of the process.</summary>
        public cf_bp_main_instances GetFirstMainInstance(int bpId)
        {
            return All.Where(i => i.cf_bp_processes.bp_id == bpId).OrderBy(i => i.bp_instance_id).FirstOrDefault();
        }

        public int GetRunningInstanceCountByBpId(int bpId)
        {
            return All.Count(i => i.cf_bp_processes.bp_id == bpId && i.status == STATUS_RUNNING);
        }
    }
}
