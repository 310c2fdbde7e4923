namespace FormsModel.SharedContracts
{
    /// <summary>
    /// State of one of the routing engine's jobs on this server instance, as the job reports it in <see cref="WCFServiceRegistry"/>.
    /// </summary>
    public enum WCFServiceStatus
    {
        /// <summary>Not reported (the job has not started here).</summary>
        None = 0,
        /// <summary>The job is available to be called.</summary>
        Available,
        /// <summary>The job has been started.</summary>
        Started,
        /// <summary>The job has been started (spelling of the older jobs).</summary>
        STARTED,
        /// <summary>The job is running.</summary>
        Running,
        /// <summary>The job is running and answers queries about itself.</summary>
        Query
    }
}
