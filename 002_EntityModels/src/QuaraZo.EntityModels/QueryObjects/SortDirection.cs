namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// The order in which a query object sorts its results. The names of each order are all in use.
    /// </summary>
    public enum SortDirection
    {
        ASC = 0,
        Ascending = ASC,
        ASCENDING = ASC,
        DESC = 1,
        Descending = DESC,
        DESCENDING = DESC
    }
}
