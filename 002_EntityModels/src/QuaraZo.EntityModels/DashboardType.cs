namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a dashboard.
    /// </summary>
    public enum DashboardType
    {
        PerformanceDashboard = 0
    }
}
