using QuaraZo.DataObjects;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Routing requests that could not be handed to the routing engine, kept to be sent again.
    /// A record is saved as soon as it is written: the caller drops its other copy right after.
    /// </summary>
    public class SubmissionRecoveryRepository : BaseRepository<submission_recovery>, ISubmissionRecoveryRepository
    {
        public SubmissionRecoveryRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public override void InsertOrUpdate(submission_recovery entity)
        {
            base.InsertOrUpdate(entity);
            Save();
        }

        public void InsertOrUpdate(RoutingRequestParameters entity)
        {
            InsertOrUpdate(new submission_recovery(entity));
        }

        public IEnumerable<KeyValuePair<Guid, int>> GetAllSubmissionPair()
        {
            return All.Select(r => new { r.unique_id, r.submission_id }).ToList()
                .Select(r => new KeyValuePair<Guid, int>(r.unique_id, r.submission_id));
        }

        public submission_recovery FindByUniqueId(Guid uniqueId)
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
