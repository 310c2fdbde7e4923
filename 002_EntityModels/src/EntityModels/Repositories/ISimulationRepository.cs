/*
 * Stores simulation tasks and beta distributions. Tasks are listed by business process or process,
 * fetched, created with step, resources, parameters, priority and type, or deleted. Beta
 * distributions are created from alpha, beta, min, max, average and a weekend flag, and can be
 * fetched or deleted.
 */
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISimulationRepository : IEntityRepository<simulation_task>
    {
        IQueryable<simulation_task> GetSimulationTasksByBpId(int bp_id);
        IQueryable<simulation_task> GetSimulationTasksByProcessId(int process_id);
        simulation_task GetSimulationTask(int task_id);
        void CreateNewSimulationTask(int task_id, int process_id, int step_id, string resource_list, int due_date_param, int duration_param, int priority, int task_type);
        void CreateNewBetaDistribution(int alpha, int beta, int min, int max, double average, bool exclude_weekend);
        void Delete(int task_id);
        void DeleteBeta(int beta_id);
        simulation_beta_distribution GetBetaDistribution(int beta_id);
    }
}
