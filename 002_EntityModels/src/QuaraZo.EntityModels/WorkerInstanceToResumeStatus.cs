namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The state of a task (column cf_bp_worker_instnc_to_resume.status).
    /// </summary>
    public enum WorkerInstanceToResumeStatus
    {
        ASSIGNED = 0,
        IN_PROGRESS = 1,
        PAST_DUE = 2,
        SUSPENDED = 3,
        UNDER_REVIEW = 4
    }
}
