namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The state of a static report instance (column cf_bp_static_reports.status).
    /// </summary>
    public enum StaticReportStatus
    {
        InProgress = 0,
        Completed = 1
    }
}
