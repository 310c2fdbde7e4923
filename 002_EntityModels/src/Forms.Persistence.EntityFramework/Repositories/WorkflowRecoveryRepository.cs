using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Workflow callbacks that could not be processed (throttled, or the routing engine could not be reached), kept to be processed later.
    /// A record is saved as soon as it is written: the caller drops its other copy right after.
    /// </summary>
    public class WorkflowRecoveryRepository : BaseRepository<wfcallback_recovery>, IWorkflowRecoveryRepository
    {
        public WorkflowRecoveryRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public override void InsertOrUpdate(wfcallback_recovery entity)
        {
            base.InsertOrUpdate(entity);
            Save();
        }

        public IEnumerable<KeyValuePair<Guid, int>> GetAllSubmissionPair()
        {
            return All.Select(r => new { r.unique_id, r.submission_id }).ToList()
                .Select(r => new KeyValuePair<Guid, int>(r.unique_id, r.submission_id));
        }

        public wfcallback_recovery FindByUniqueId(Guid uniqueId)
        {
            return All.FirstOrDefault(r => r.unique_id == uniqueId);
        }

        public void DeleteByUniqueId(Guid uniqueId)
        {
            var record = FindByUniqueId(uniqueId);
            if (record != null)
            {
                Set.Remove(record);
                Save();
            }
        }
    }
}
