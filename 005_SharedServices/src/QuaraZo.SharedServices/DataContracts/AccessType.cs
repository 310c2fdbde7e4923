namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>What a user may do with a dashboard or report; the levels are ordered, a right includes those below it.</summary>
    public enum AccessType
    {
        None = 0,
        /// <summary>Keeping one's own settings (filter) of the dashboard.</summary>
        SetUserDashboardSetting = 1,
        ViewAccess = 2,
        /// <summary>Keeping one's own marks on a dashboard (its favorite) besides viewing it.</summary>
        Modify = 3,
        /// <summary>Choosing who may view the dashboard, besides all the above.</summary>
        SetSecurity = 4,
        /// <summary>Administering a report: a user who may monitor every process the report covers.</summary>
        Admin = 5,
        // the names the report schedules use: seeing a schedule's snapshots, changing a schedule, scheduling a report (its administrator)
        View = ViewAccess,
        Edit = Modify,
        Manage = Admin,
        // the names the snapshots (static reports) use: seeing one, and renaming, deleting or sharing it (its administrator)
        READ = ViewAccess,
        // the name the custom report builder uses: viewing a report
        Read = ViewAccess,
        WRITE = Admin
    }
}
