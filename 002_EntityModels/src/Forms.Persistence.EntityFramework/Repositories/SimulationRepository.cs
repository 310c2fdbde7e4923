/*
 * Adds, finds and removes simulation tasks and their beta distributions. Tasks are read through
 * the base repository's All query and written through its Set, while beta distributions go
 * directly through the context. Tasks are found by their own id, by process, or by business
 * process through cf_bp_processes. Each delete fetches the row first and does nothing when none
 * matches.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The tasks of a process simulation (one for each step simulated, numbered by the caller) and the beta
    /// distributions that draw their durations.
    /// </summary>
    public class SimulationRepository : BaseRepository<simulation_task>, ISimulationRepository
    {
        public SimulationRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public IQueryable<simulation_task> GetSimulationTasksByBpId(int bp_id)
        {
            // This stays a query, not a list, so the process ids become a subquery and the
            // Contains below runs in the database as one statement.
            var processIds = Context.cf_bp_processes.Where(p => p.bp_id == bp_id).Select(p => p.process_id);
            return All.Where(t => processIds.Contains(t.process_id));
        }

        public IQueryable<simulation_task> GetSimulationTasksByProcessId(int process_id)
        {
            return All.Where(t => t.process_id == process_id);
        }

        public simulation_task GetSimulationTask(int task_id)
        {
            return All.FirstOrDefault(t => t.task_id == task_id);
        }

        /// <summary>
        /// The task id is used as given, not generated, so with a duplicate, GetSimulationTask and
        /// Delete would act on whichever match comes first.
        /// </summary>
        public void CreateNewSimulationTask(int task_id, int process_id, int step_id, string resource_list, int due_date_param, int duration_param, int priority, int task_type)
        {
            Set.Add(new simulation_task
            {
                task_id = task_id,
                process_id = process_id,
                step_id = step_id,
                resource_list = resource_list,
                due_date_param = due_date_param,
                duration_param = duration_param,
                priority = priority,
                task_type = task_type
            });
        }

        public void CreateNewBetaDistribution(int alpha, int beta, int min, int max, double average, bool exclude_weekend)
        {
            // No beta_id is set here, and none is returned, so the caller gets no id for the new
            // row.
            Context.simulation_beta_distribution.Add(new simulation_beta_distribution
            {
                alpha = alpha,
                beta = beta,
                min = min,
                max = max,
                average = average,
                exclude_weekend = exclude_weekend
            });
        }

        public void Delete(int task_id)
        {
            // A missing id is ignored, not reported as an error.
            var task = GetSimulationTask(task_id);
            if (task != null)
            {
                Set.Remove(task);
            }
        }

        public void DeleteBeta(int beta_id)
        {
            // As with tasks, a missing id leaves nothing to remove.
            var beta = GetBetaDistribution(beta_id);
            if (beta != null)
            {
                Context.simulation_beta_distribution.Remove(beta);
            }
        }

        public simulation_beta_distribution GetBetaDistribution(int beta_id)
        {
            return Context.simulation_beta_distribution.FirstOrDefault(b => b.beta_id == beta_id);
        }
    }
}
