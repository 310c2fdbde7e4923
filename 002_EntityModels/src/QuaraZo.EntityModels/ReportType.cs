namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a report (column cf_v_reports_with_fav.type, report_subview.type); chart reports follow the plain kinds. Stored
    /// as a number; the process import names AGGREGATE (a summary of the variables, as older process files' reports were).
    /// </summary>
    public enum ReportType
    {
        LIST = 0,
        AGGREGATE = 1
    }
}
