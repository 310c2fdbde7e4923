using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// What a routing request does to the instance.
    /// </summary>
    [DataContract]
    public enum ActionType
    {
        /// <summary>Nothing asked.</summary>
        [EnumMember] None = 0,
        /// <summary>Routes on as the submission says.</summary>
        [EnumMember] Normal,
        /// <summary>Retries the step that failed.</summary>
        [EnumMember] Retry,
        /// <summary>Retries one task.</summary>
        [EnumMember] RetryTask,
        /// <summary>Skips the step that failed.</summary>
        [EnumMember] Skip,
        /// <summary>Skips one task.</summary>
        [EnumMember] SkipTask,
        /// <summary>Starts the step again by hand.</summary>
        [EnumMember] ManualTrigger,
        /// <summary>Restarts a worker's step.</summary>
        [EnumMember] RestartWorkerStep,
        /// <summary>Interrupts the instance.</summary>
        [EnumMember] Interrupt,
        /// <summary>Interrupts one task.</summary>
        [EnumMember] InterruptTask,
        /// <summary>Only updates the variable values; the instance does not move.</summary>
        [EnumMember] Stats
    }
}
