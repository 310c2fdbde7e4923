namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// What a repository profile of a process-or-report (cf_bp_lfrepo_profiles) belongs to.
    /// </summary>
    public enum LfProfileParentType
    {
        /// <summary>A process: the profile's process_id.</summary>
        Process = 0,

        /// <summary>A scheduled report: the profile's scheduling_id.</summary>
        Schedule = 1,

        /// <summary>The same as <see cref="Schedule"/>.</summary>
        Scheduling = Schedule
    }
}
