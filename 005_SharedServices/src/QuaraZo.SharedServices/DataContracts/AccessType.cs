namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>What a user may do with a dashboard or report; the levels are ordered, a right includes those below it.</summary>
    public enum AccessType
    {
        None = 0,
        /// <summary>Keeping one's own settings (filter) of the dashboard.</summary>
        SetUserDashboardSetting = 1,
        ViewAccess = 2
    }
}
