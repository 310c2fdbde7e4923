using System;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// Predicts how long the user tasks of the business processes whose prediction engine is enabled take: from the
    /// completed runs of each step it fits a beta distribution (minimum, maximum, average, in minutes) and keeps it as
    /// the step's simulation task (its duration_param names the distribution), replacing the earlier prediction.
    /// </summary>
    public class PredictionServices : ApiQueryServices
    {
        public PredictionServices(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        /// <summary>Predicts the cycle time of every user task of the processes whose prediction engine is enabled, and saves the predictions.</summary>
        public void RunCycleTimePrediction()
        {
            FormsEntities db = _WebApiContext.AppContext.GetPersistenceContext();
            var bpIds = db.prediction_engines.Where(e => e.is_enabled).Select(e => (int?)e.bp_id).ToList();
            var runs = db.cf_bp_worker_instance_history
                .Where(h => h.finish_date != null && h.step_id != null && h.cf_bp_steps.step_type == "userTask" && bpIds.Contains(h.cf_bp_steps.cf_bp_processes.bp_id))
                .Select(h => new { h.cf_bp_steps.process_id, step_id = h.step_id.Value, h.status, start = h.task_first_assigned_date, end = h.finish_date.Value })
                .ToList()
                .Where(r => (r.status ?? "").StartsWith("complete", StringComparison.OrdinalIgnoreCase) && r.end >= r.start);
            int nextTaskId = db.simulation_task.Select(t => (int?)t.task_id).Max() ?? 0;
            foreach (var step in runs.GroupBy(r => new { r.process_id, r.step_id }))
            {
                var minutes = step.Select(r => (r.end - r.start).TotalMinutes).ToList();
                var beta = db.simulation_beta_distribution.Add(Fit(minutes));
                db.SaveChanges();
                var task = db.simulation_task.FirstOrDefault(t => t.process_id == step.Key.process_id && t.step_id == step.Key.step_id);
                if (task == null)
                {
                    task = db.simulation_task.Add(new simulation_task { task_id = ++nextTaskId, process_id = step.Key.process_id, step_id = step.Key.step_id, task_type = 0 });
                }
                else
                {
                    var old = db.simulation_beta_distribution.Find(task.duration_param);
                    if (old != null) db.simulation_beta_distribution.Remove(old);
                }
                task.duration_param = beta.beta_id;
            }
            _WebApiContext.AppContext.Commit();
        }

        /// <summary>
        /// The beta distribution over [min, max] whose mean and variance are those of the durations (method of moments);
        /// the shape parameters are whole numbers of at least 1 (1 and 1, the uniform one, where the durations tell no more).
        /// </summary>
        internal static simulation_beta_distribution Fit(System.Collections.Generic.IList<double> minutes)
        {
            double min = Math.Floor(minutes.Min()), max = Math.Ceiling(minutes.Max()), average = minutes.Average();
            int alpha = 1, beta = 1;
            if (max > min && minutes.Count > 1)
            {
                double mean = (average - min) / (max - min);
                double variance = minutes.Select(m => Math.Pow((m - min) / (max - min) - mean, 2)).Sum() / (minutes.Count - 1);
                if (variance > 0 && variance < mean * (1 - mean))
                {
                    double common = mean * (1 - mean) / variance - 1;
                    alpha = Math.Max(1, (int)Math.Round(mean * common));
                    beta = Math.Max(1, (int)Math.Round((1 - mean) * common));
                }
            }
            return new simulation_beta_distribution { min = (int)min, max = (int)max, average = average, alpha = alpha, beta = beta, exclude_weekend = false };
        }
    }
}
