namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The states of a worker instance at a user task as the operational dashboard counts them (values of
    /// cf_bp_worker_instances.status, see <see cref="RoutingInstanceStatus"/>): a task in progress or past due keeps its
    /// worker instance waiting for the user (the task's own status tells the two apart); a suspended one is suspended.
    /// </summary>
    public enum WorkerInstanceStatus
    {
        IN_PROGRESS = (int)RoutingInstanceStatus.Waiting,
        PAST_DUE = (int)RoutingInstanceStatus.Waiting,
        SUSPENDED = (int)RoutingInstanceStatus.Suspended
    }
}
