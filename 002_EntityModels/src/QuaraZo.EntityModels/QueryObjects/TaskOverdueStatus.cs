namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>A task that is likely to be overdue, as the operational dashboard lists them (<see cref="WorkerResumeQueryObject.DoQueryForTaskLikelyOverdueTotals"/>).</summary>
    public class TaskOverdueStatus
    {
        public cf_bp_worker_instnc_to_resume resume { get; set; }
        public string taskName { get; set; }
        public string instanceName { get; set; }
        public int instanceId { get; set; }
        public int stepId { get; set; }
        public int total { get; set; }
        public int likelyOverdue { get; set; }
    }
}
