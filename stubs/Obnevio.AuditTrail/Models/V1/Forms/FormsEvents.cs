// Stand-in for the forms events of the maker's audit trail client library (Obnevio.AuditTrail.Models.V1.Forms),
// which cannot be had here: the events that part 001 names as types, as plain data (see AuditEvent).
using Obnevio.AuditTrail.Models;

namespace Obnevio.AuditTrail.Models.V1.Forms
{
    /// <summary>
    /// Recorded when access rights on a business process were granted.
    /// </summary>
    public class BusinessProcessAccessRightsAdd : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a business process were changed.
    /// </summary>
    public class BusinessProcessAccessRightsChange : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when the access right settings of a business process were changed.
    /// </summary>
    public class BusinessProcessAccessRightsSettingsChange : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when a custom report was created, changed or copied.
    /// </summary>
    public class CustomReportCreate : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when a drill-down of a custom report was viewed.
    /// </summary>
    public class CustomReportDrilldownView : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when a custom report was viewed.
    /// </summary>
    public class CustomReportView : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when a custom theme was added.
    /// </summary>
    public class CustomThemeAdd : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when a custom theme was overwritten.
    /// </summary>
    public class CustomThemeOverwrite : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a data source were granted.
    /// </summary>
    public class DataSourceAccessRightsAdd : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a data source were removed.
    /// </summary>
    public class DataSourceAccessRightsRemove : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when business processes were added to or removed from a data source.
    /// </summary>
    public class DataSourceProcessesAddOrRemove : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when the instances of an insights report were viewed.
    /// </summary>
    public class InsightsReportInstancesView : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when an insights report was viewed.
    /// </summary>
    public class InsightsReportView : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when the list of instances of a business process was viewed.
    /// </summary>
    public class InstanceViewList : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a report were granted.
    /// </summary>
    public class ReportAccessRightsAdd : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when business processes were added to or removed from a repository profile.
    /// </summary>
    public class RepositoryProfileProcessesAddOrRemove : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a report snapshot were granted.
    /// </summary>
    public class SnapshotAccessRightsAdd : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when access rights on a report snapshot were removed.
    /// </summary>
    public class SnapshotAccessRightsRemove : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when the details of a task were viewed.
    /// </summary>
    public class TaskViewDetail : AuditEvent
    {
    }

    /// <summary>
    /// Recorded when an image of a theme was deleted.
    /// </summary>
    public class ThemeImageDelete : AuditEvent
    {
    }
}
