/*
 * Keeps submission_recovery records: saves them from RoutingRequestParameters, lists them as
 * Guid-to-int pairs, and finds or deletes them by unique Guid.
 */
using System;
using System.Collections.Generic;
using QuaraZo.DataObjects;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISubmissionRecoveryRepository: IEntityRepository<submission_recovery>
    {
        void InsertOrUpdate(RoutingRequestParameters entity);
        IEnumerable<KeyValuePair<Guid, int>> GetAllSubmissionPair();
        submission_recovery FindByUniqueId(Guid uniqueId);
        void DeleteByUniqueId(Guid uniqueId);
    }
}
