namespace QuaraZo.EntityModels
{
    /// <summary>
    /// What to do with a report's favourite mark.
    /// </summary>
    public enum ActionForFavoriteStatus
    {
        ADD = 0,
        DELETE = 1,
        SetStatus = 2,
        RemoveFavorite = 3
    }
}
