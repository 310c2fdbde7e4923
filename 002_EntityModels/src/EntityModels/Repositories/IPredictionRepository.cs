/*
 * Reads the security entries of a prediction engine by Guid, and creates or checks prediction
 * options per business process.
 */
using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IPredictionRepository : IEntityRepository<prediction_engines>
    {
        IEnumerable<prediction_engine_security> GetSecurity(Guid engineId);
        void CreatePredictionOptions(int bpId);
        bool IsPredictionEnabledForProc(int bpId);
    }
}
