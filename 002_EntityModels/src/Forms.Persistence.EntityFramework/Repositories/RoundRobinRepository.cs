/*
 * Looks up the round_robin_distribution row for one step of one process, using the query that
 * BaseRepository exposes as All; the result is null when that pair has no row.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class RoundRobinRepository : BaseRepository<round_robin_distribution>, IRoundRobinRepository
    {
        public RoundRobinRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public round_robin_distribution FindWithProcessIdAndStepId(int process_id, int step_id)
        {
            return All.FirstOrDefault(r => r.process_id == process_id && r.step_id == step_id);
        }
    }
}
