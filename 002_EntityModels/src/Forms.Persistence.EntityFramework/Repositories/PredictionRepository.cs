using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The prediction engines of business processes (one for each process, off until enabled) and who may see them.
    /// </summary>
    public class PredictionRepository : BaseRepository<prediction_engines>, IPredictionRepository
    {
        public PredictionRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public IEnumerable<prediction_engine_security> GetSecurity(Guid engineId)
        {
            return Context.prediction_engine_security.Where(s => s.engine_id == engineId).ToList();
        }

        /// <summary>Gives the process its prediction engine, not enabled yet, unless it has one.</summary>
        public void CreatePredictionOptions(int bpId)
        {
            if (!All.Any(e => e.bp_id == bpId))
            {
                Set.Add(new prediction_engines { engine_id = Guid.NewGuid(), bp_id = bpId, is_enabled = false });
            }
        }

        public bool IsPredictionEnabledForProc(int bpId)
        {
            return All.Any(e => e.bp_id == bpId && e.is_enabled);
        }
    }
}
