namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a report (column cf_v_reports_with_fav.type); chart reports follow the plain kinds. Stored as a number; the code names none of the values.
    /// </summary>
    public enum ReportType
    {
    }
}
