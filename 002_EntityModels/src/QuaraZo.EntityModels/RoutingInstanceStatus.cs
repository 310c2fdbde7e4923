namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The states of a worker instance (column cf_bp_worker_instances.status). The values of a running, completed,
    /// cancelled and terminated one are those of the main instance's status (1 running, 2 completed, 3 cancelled,
    /// 4 terminated); the routing engine's other states follow. Where the routing engine and the reports name one state
    /// differently, the names share the value.
    /// </summary>
    public enum RoutingInstanceStatus
    {
        /// <summary>At a step that is to run or runs (the state a new worker instance starts in).</summary>
        Active = 1,
        RUNNING = Active,
        IN_PROGRESS = Active,
        /// <summary>Running (the routing engine compares the main instance's status with it).</summary>
        Executing = Active,

        /// <summary>Its step is done and the instance went on to the next one.</summary>
        Done = 2,
        COMPLETED = Done,

        /// <summary>Cancelled by a user.</summary>
        UserCanceled = 3,

        /// <summary>Ended before its process's end (another branch or an event ended it).</summary>
        TERMINATED = 4,
        ENDED_EARLY = TERMINATED,

        /// <summary>Waits to be resumed: a user's task, a service's answer or a retry.</summary>
        Waiting = 5,
        WAITING = Waiting,
        WAITING_ON_SERVICE = Waiting,

        /// <summary>Stopped by an administrator or a callback that it waits for.</summary>
        Suspended = 6,
        SUSPENDED = Suspended,

        /// <summary>Being ended.</summary>
        TERMINATING = 7,

        /// <summary>Its step failed.</summary>
        Error = 8,

        /// <summary>A user task whose approval is pending.</summary>
        ApprovalPending = 9,

        /// <summary>Its step failed and is tried again.</summary>
        AutoRetry = 10,

        /// <summary>Its step failed and an error event of the step goes on.</summary>
        ErrorWithEvent = 11,

        /// <summary>Cancelled and a cancel event of the step goes on.</summary>
        CanceledWithEvent = 12,

        /// <summary>Marked completed ahead (a gateway skipped or an event interrupted its step); a new instance takes its place.</summary>
        PresetCompleted = 13,

        /// <summary>Waits for a timer.</summary>
        TimerPending = 14,

        /// <summary>Waits for an event (a message or a signal).</summary>
        PendingOnEvent = 15,
        WAITING_FOR_EVENT = PendingOnEvent,

        /// <summary>A user task that nobody is assigned to.</summary>
        NotAssigned = 16,

        /// <summary>A user task assigned to its approvers.</summary>
        Assigned = 17
    }
}
