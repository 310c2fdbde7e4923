namespace QuaraZo.EntityModels
{
    /// <summary>Which related rows are loaded with a submission.</summary>
    public enum SubmissionPreLoading
    {
        None = 0,
        /// <summary>The submission's data, its submitter's snapshot and its main instance.</summary>
        ALL = 1
    }

    /// <summary>Which related rows are loaded with a main instance.</summary>
    public enum MainInstancePreLoading
    {
        None = 0,
        /// <summary>The instance's process.</summary>
        cf_bp_processes = 1
    }
}
