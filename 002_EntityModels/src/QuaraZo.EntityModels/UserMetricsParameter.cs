namespace QuaraZo.EntityModels
{
    /// <summary>
    /// An option of the user performance metrics query: which tasks (in progress or finished), whether weekends
    /// count, the sort order and what the users are ordered by.
    /// </summary>
    public enum UserMetricsParameter
    {
        InProgress = 1,
        ExcludeWeekends = 2,
        Descending = 3,
        ByCount = 4
    }
}
