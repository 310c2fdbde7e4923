namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The state of a static report instance. Stored as a number; the code names none of the values.
    /// </summary>
    public enum StaticReportStatus
    {
    }
}
