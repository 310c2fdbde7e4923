namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The states of a worker instance (column cf_bp_worker_instances.status, an int, which the routing engine sets and
    /// the callers compare without a cast). The values of a running, completed, cancelled and terminated one are those of
    /// the main instance's status (see <see cref="MainInstanceStatus"/>); the routing engine's other states follow. Where
    /// two names stand for one state (the routing engine's and the reports'), they share the value.
    /// </summary>
    public static class RoutingInstanceStatus
    {
        /// <summary>At a step that is to run or runs (the state a new worker instance starts in).</summary>
        public const int Active = 1;
        public const int RUNNING = Active;
        public const int IN_PROGRESS = Active;
        /// <summary>Running (compared with the main instance's status: <see cref="MainInstanceStatus.Active"/>).</summary>
        public const int Executing = Active;

        /// <summary>Its step is done and the instance went on to the next one.</summary>
        public const int Done = 2;
        public const int COMPLETED = Done;

        /// <summary>Cancelled by a user.</summary>
        public const int UserCanceled = 3;

        /// <summary>Ended before its process's end (another branch or an event ended it).</summary>
        public const int TERMINATED = 4;
        public const int ENDED_EARLY = TERMINATED;

        /// <summary>Waits to be resumed: a user's task, a service's answer or a retry.</summary>
        public const int Waiting = 5;
        public const int WAITING = Waiting;
        public const int WAITING_ON_SERVICE = Waiting;

        /// <summary>Stopped by an administrator or a callback that it waits for.</summary>
        public const int Suspended = 6;
        public const int SUSPENDED = Suspended;

        /// <summary>Being ended.</summary>
        public const int TERMINATING = 7;

        /// <summary>Its step failed.</summary>
        public const int Error = 8;

        /// <summary>A user task whose approval is pending.</summary>
        public const int ApprovalPending = 9;

        /// <summary>Its step failed and is tried again.</summary>
        public const int AutoRetry = 10;

        /// <summary>Its step failed and an error event of the step goes on.</summary>
        public const int ErrorWithEvent = 11;

        /// <summary>Cancelled and a cancel event of the step goes on.</summary>
        public const int CanceledWithEvent = 12;

        /// <summary>Marked completed ahead (a gateway skipped or an event interrupted its step); a new instance takes its place.</summary>
        public const int PresetCompleted = 13;

        /// <summary>Waits for a timer.</summary>
        public const int TimerPending = 14;

        /// <summary>Waits for an event (a message or a signal).</summary>
        public const int PendingOnEvent = 15;
        public const int WAITING_FOR_EVENT = PendingOnEvent;

        /// <summary>A user task that nobody is assigned to.</summary>
        public const int NotAssigned = 16;

        /// <summary>A user task assigned to its approvers.</summary>
        public const int Assigned = 17;
    }

    /// <summary>
    /// The states of a business process instance (column cf_bp_main_instances.status): 1 running, 2 completed, 3 cancelled,
    /// 4 terminated (as the instance listings read them, see WorkerInstanceCategory), and the routing engine's other ends;
    /// 99 marks an archived instance, which the listings leave out.
    /// </summary>
    public enum MainInstanceStatus
    {
        /// <summary>Running.</summary>
        Active = 1,
        /// <summary>Ended at its end event.</summary>
        Completed = 2,
        /// <summary>Ended normally (as <see cref="Completed"/>).</summary>
        Term = Completed,
        /// <summary>Ended by a user's cancel.</summary>
        TermCancel = 3,
        /// <summary>Ended by an administrator or an event.</summary>
        Terminated = 4,
        /// <summary>Ended by an error.</summary>
        TermError = 5,
        /// <summary>Ended incomplete when its time ran out.</summary>
        TermTimeoutIncomplete = 6,
        /// <summary>Stopped; it may be resumed.</summary>
        Suspended = 7,
        /// <summary>Stopped by an error of a step; it may be retried.</summary>
        Error = 8
    }
}
