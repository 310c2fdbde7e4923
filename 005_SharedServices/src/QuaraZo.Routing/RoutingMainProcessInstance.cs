using System;
using System.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>A business process instance (cf_bp_main_instances) as the routing ends it from outside its flow.</summary>
    public class RoutingMainProcessInstance
    {
        public IEntityContext _AppContext { get; set; }

        public int MainProcessInstanceId { get; set; }

        public int ProcessId { get; set; }

        /// <summary>
        /// Ends the instance for <paramref name="user"/>. <see cref="BPInstanceCancelMode.Terminate"/>: the instance and
        /// its worker instances under way are terminated, their open step executions end ("terminate", noting the step
        /// <paramref name="stepId"/> the end came from when not 0) and their tasks go; the routing run
        /// <paramref name="routingContext"/> (if any) stops. <see cref="BPInstanceCancelMode.DELETEINSTANCE"/>: the
        /// instance is deleted with its worker instances, step executions, tasks and submissions.
        /// </summary>
        public void CancelProcessInstance(cf_users user, BPInstanceCancelMode mode, int stepId = 0, IRoutingContext routingContext = null)
        {
            FormsEntities db = _AppContext.GetPersistenceContext();
            cf_bp_main_instances main = db.cf_bp_main_instances.FirstOrDefault(m => m.bp_instance_id == MainProcessInstanceId);
            if (main == null)
            {
                return;
            }
            var workers = db.cf_bp_worker_instances.Where(w => w.bp_instance_id == MainProcessInstanceId).ToList();
            if (mode == BPInstanceCancelMode.DELETEINSTANCE)
            {
                foreach (cf_bp_worker_instances worker in workers)
                {
                    db.cf_bp_worker_instance_history.RemoveRange(worker.cf_bp_worker_instance_history.ToList());
                    db.cf_bp_worker_instnc_to_resume.RemoveRange(worker.cf_bp_worker_instnc_to_resume.ToList());
                }
                db.cf_bp_worker_instances.RemoveRange(workers);
                foreach (cf_submissions submission in main.cf_submissions.ToList())
                {
                    db.cf_bp_data.RemoveRange(submission.cf_bp_data.ToList());
                    db.cf_submissions.Remove(submission);
                }
                db.cf_bp_main_instances.Remove(main);
                _AppContext.Commit();
                return;
            }

            cf_user_snapshot snapshot = user?.GetLatestSnapshot();
            DateTime now = DateTime.UtcNow;
            foreach (cf_bp_worker_instances worker in workers.Where(w => EndEvent.IsUnderWay(w.status)))
            {
                foreach (cf_bp_worker_instance_history history in worker.cf_bp_worker_instance_history.Where(h => h.finish_date == null))
                {
                    history.status = "terminate";
                    history.finish_date = now;
                    if (stepId != 0)
                    {
                        history.external_op_data1 = stepId.ToString();
                    }
                }
                db.cf_bp_worker_instnc_to_resume.RemoveRange(worker.cf_bp_worker_instnc_to_resume.ToList());
                worker.status = RoutingInstanceStatus.TERMINATED;
                worker.update_date = now;
                worker.updated_by_snapshot = snapshot ?? worker.updated_by_snapshot;
                worker.ToBeDeleted = true;
            }
            main.status = (int)MainInstanceStatus.Terminated;
            main.end_date = now;
            main.lastacted_date = now;
            if (routingContext != null)
            {
                routingContext.IsTerminated = true;
            }
            _AppContext.Commit();
        }
    }
}
