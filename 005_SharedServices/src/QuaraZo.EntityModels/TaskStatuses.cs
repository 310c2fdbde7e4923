namespace QuaraZo.EntityModels
{
    /// <summary>The status of a task (a worker instance to resume) that counts as work remaining.</summary>
    public static class WorkRemainingStatus
    {
        public const WorkerInstanceToResumeStatus Active = WorkerInstanceToResumeStatus.IN_PROGRESS;
    }

    /// <summary>The business process statuses the team task counts compare a task's status with.</summary>
    public enum BusinessProcessStatusConstants
    {
        InProgress = WorkerInstanceToResumeStatus.IN_PROGRESS
    }
}
