using System.ComponentModel;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The states of a business process instance (column cf_bp_main_instances.status) as the routing engine names them:
    /// 1 running, 2 completed, 3 cancelled, 4 terminated (as the instance listings read them, see WorkerInstanceCategory),
    /// and its other ends; 99 marks an archived instance, which the listings leave out.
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

    /// <summary>
    /// The states of a business process instance (cf_bp_main_instances.status, the values of <see cref="MainInstanceStatus"/>)
    /// as the reports show them: the data contracts carry the names, a static report (an Excel export) the descriptions.
    /// </summary>
    public enum RoutingMainInstanceStatus
    {
        [Description("Active")]
        ACTIVE = MainInstanceStatus.Active,
        [Description("Completed")]
        COMPLETED = MainInstanceStatus.Completed,
        Completed = COMPLETED,
        [Description("Canceled")]
        CANCELED = MainInstanceStatus.TermCancel,
        [Description("Terminated")]
        TERMINATED = MainInstanceStatus.Terminated,
        [Description("Faulted")]
        FAULTED = MainInstanceStatus.TermError,
        [Description("Timed out")]
        TIMED_OUT = MainInstanceStatus.TermTimeoutIncomplete,
        [Description("Suspended")]
        SUSPENDED = MainInstanceStatus.Suspended,
        [Description("Error")]
        ERROR = MainInstanceStatus.Error,
        /// <summary>Being ended (the routing engine ends its worker instances first).</summary>
        [Description("Terminating")]
        TERMINATING = 9,
        /// <summary>The ends other than a normal completion (cancelled, terminated, faulted, timed out): a filter's group, no instance's own state.</summary>
        [Description("Completed with exception states")]
        CompletedWithExceptionStates = 100
    }
}
