namespace QuaraZo.EntityModels
{
    /// <summary>
    /// An option of the user performance metrics query (its sort order, whether weekends count, what to retrieve).
    /// </summary>
    public enum UserMetricsParameter
    {
    }
}
