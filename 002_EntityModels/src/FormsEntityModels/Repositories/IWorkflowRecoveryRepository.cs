using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>
    /// Repository for Callback Recovery to be used with Forms Workflow service datastore.
    /// </summary>
    public interface IWorkflowRecoveryRepository : IEntityRepository<wfcallback_recovery>, IDisposable
    {
        /// <summary>
        /// Gets the submission IDs of all callback recoveries of wfcallback_recovery table
        /// </summary>
        /// <returns>IEnumerable of KeyValue pairs containing the uniqueId and submission ID of the wfcallback_recovery record</returns>
        IEnumerable<KeyValuePair<Guid, int>> GetAllSubmissionPair();

        /// <summary>
        /// Records are keyed by a Guid, the same unique id paired with the submission id in
        /// GetAllSubmissionPair.
        /// </summary>
        wfcallback_recovery FindByUniqueId(Guid uniqueId);

        void DeleteByUniqueId(Guid uniqueId);
    }
}
