namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// Defines the possible performance dashboard types 
    /// </summary>
    public enum PerformanceDashboardType
    {
        /// <summary>
        /// The summary dashboard
        /// </summary>
        SUMMARY = 0,

        /// <summary>
        /// The tasks dashboard
        /// </summary>
        TASK = 1,

        /// <summary>
        /// The instance dashboard
        /// </summary>
        INSTANCE = 2
    }
}
