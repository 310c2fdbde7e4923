/*
 * Finds the round-robin distribution record for one step of one process.
 */
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IRoundRobinRepository : IEntityRepository<round_robin_distribution>
    {
        round_robin_distribution FindWithProcessIdAndStepId(int process_id, int step_id);
    }
}
