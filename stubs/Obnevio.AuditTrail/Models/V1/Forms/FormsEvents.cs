// Stand-in for the forms events of the maker's audit trail client library (Obnevio.AuditTrail.Models.V1.Forms),
// which cannot be had here: the events that part 001 names or records (the values of the product's
// FormsAuditEventFactory calls, one event or, for the *Bulk calls, several), as plain data (see AuditEvent).
// The members of each event are those the factory sets; the product's own audit models (Forms.Auditing.Model,
// part 001) go in as values of type object, the interfaces name the members several events share, and the
// abstract events hold the process, report and item members once.
using System.Collections.Generic;
using Obnevio.AuditTrail.Models;

namespace Obnevio.AuditTrail.Models.V1.Forms
{
    /// <summary>The members that the team events share.</summary>
    public interface ITeamEvent
    {
        int? TeamId { get; set; }
        string TeamName { get; set; }
    }

    /// <summary>The members that the team member events share.</summary>
    public interface ITeamMemberEvent
    {
        object Member { get; set; }
    }

    /// <summary>The members that the team role events share.</summary>
    public interface ITeamRoleEvent
    {
        object Role { get; set; }
    }

    /// <summary>The member that the bulk task action events share.</summary>
    public interface ITaskActionEvent
    {
        object Task { get; set; }
    }

    /// <summary>The members that the events of an administrator's action on instances share.</summary>
    public interface IInstanceActionEvent
    {
        object Instance { get; set; }
        string Comment { get; set; }
    }

    /// <summary>The members that the process events share.</summary>
    public interface IProcessEvent
    {
        int? ProcessId { get; set; }
        string ProcessName { get; set; }
    }

    /// <summary>The members that the report events share.</summary>
    public interface IReportEvent
    {
        int? ReportId { get; set; }
        string ReportName { get; set; }
        List<int> ProcessIds { get; set; }
        List<string> ProcessNames { get; set; }
    }

    /// <summary>The members that the item events share.</summary>
    public interface IItemEvent
    {
        int? ItemId { get; set; }
        string ItemName { get; set; }
    }

    /// <summary>The members that the account events share.</summary>
    public interface IAccountEvent
    {
        object Account { get; set; }
    }

    /// <summary>The members that the accessright events share.</summary>
    public interface IAccessRightEvent
    {
        string AccountName { get; set; }
        string AccountSid { get; set; }
        string AccountType { get; set; }
    }

    /// <summary>An event of a process: the members of <see cref="IProcessEvent"/>.</summary>
    public abstract class ProcessAuditEvent : AuditEvent, IProcessEvent
    {
        public int? ProcessId { get; set; }
        public string ProcessName { get; set; }
    }

    /// <summary>An event of a report: the members of <see cref="IReportEvent"/>.</summary>
    public abstract class ReportAuditEvent : AuditEvent, IReportEvent
    {
        public int? ReportId { get; set; }
        public string ReportName { get; set; }
        public List<int> ProcessIds { get; set; }
        public List<string> ProcessNames { get; set; }
    }

    /// <summary>An event of an item: the members of <see cref="IItemEvent"/>.</summary>
    public abstract class ItemAuditEvent : AuditEvent, IItemEvent
    {
        public int? ItemId { get; set; }
        public string ItemName { get; set; }
    }

    /// <summary>Recorded when access rights on a business process were granted.</summary>
    public class BusinessProcessAccessRightsAdd : ProcessAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
        /// <summary>The role the right gives (the changed role: before and after).</summary>
        public object Role { get; set; }
    }

    /// <summary>Recorded when access rights on a business process were changed.</summary>
    public class BusinessProcessAccessRightsChange : ProcessAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
        /// <summary>The role the right gives (the changed role: before and after).</summary>
        public object Role { get; set; }
    }

    /// <summary>Recorded when access rights on a business process were removed.</summary>
    public class BusinessProcessAccessRightsRemove : ProcessAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
        /// <summary>The role the right gives (the changed role: before and after).</summary>
        public object Role { get; set; }
    }

    /// <summary>Recorded when the access right settings of a business process were changed.</summary>
    public class BusinessProcessAccessRightsSettingsChange : ProcessAuditEvent
    {
        public object OldSettings { get; set; }
        public object NewSettings { get; set; }
    }

    /// <summary>Recorded when the custom error messages of a business process were changed.</summary>
    public class BusinessProcessChangeErrorMessages : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when a business process was downloaded.</summary>
    public class BusinessProcessDownload : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when the custom error messages of a business process were downloaded.</summary>
    public class BusinessProcessDownloadErrorMessages : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when a custom report was changed.</summary>
    public class CustomReportChange : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a custom report was copied.</summary>
    public class CustomReportCopy : ReportAuditEvent
    {
        public int? CopyId { get; set; }
        public string CopyName { get; set; }
    }

    /// <summary>Recorded when a custom report was created.</summary>
    public class CustomReportCreate : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a custom report was deleted.</summary>
    public class CustomReportDelete : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a custom report was downloaded.</summary>
    public class CustomReportDownload : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a drill-down of a custom report was downloaded.</summary>
    public class CustomReportDrilldownDownload : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a drill-down of a custom report was viewed.</summary>
    public class CustomReportDrilldownView : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a custom report was viewed.</summary>
    public class CustomReportView : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a custom theme was added.</summary>
    public class CustomThemeAdd : ItemAuditEvent
    {
    }

    /// <summary>Recorded when a custom theme was overwritten.</summary>
    public class CustomThemeOverwrite : ItemAuditEvent
    {
    }

    /// <summary>Recorded when the data maintenance settings of a business process were changed.</summary>
    public class DataMaintenanceSettingsChange : AuditEvent
    {
        /// <summary>The data maintenance (retention) settings before and after.</summary>
        public Change<object> Settings { get; set; }
        /// <summary>The time zone the settings' times were entered in.</summary>
        public string TimeZone { get; set; }
    }

    /// <summary>Recorded when access to a business process's overview (its dashboard) was granted.</summary>
    public class ProcessOverviewAccessRightsAdd : ProcessAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access to a business process's overview (its dashboard) was removed.</summary>
    public class ProcessOverviewAccessRightsRemove : ProcessAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a data source were granted.</summary>
    public class DataSourceAccessRightsAdd : ItemAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a data source were removed.</summary>
    public class DataSourceAccessRightsRemove : ItemAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when a data source was changed.</summary>
    public class DataSourceChange : ItemAuditEvent
    {
        public Change<object> DataSource { get; set; }
    }

    /// <summary>Recorded when a data source was created.</summary>
    public class DataSourceCreate : ItemAuditEvent
    {
        public object DataSource { get; set; }
    }

    /// <summary>Recorded when a data source was deleted.</summary>
    public class DataSourceDelete : ItemAuditEvent
    {
    }

    /// <summary>Recorded when business processes were added to or removed from a data source.</summary>
    public class DataSourceProcessesAddOrRemove : ItemAuditEvent
    {
        public string[] Added { get; set; }
        public string[] Removed { get; set; }
    }

    /// <summary>Recorded when the details of a draft were viewed.</summary>
    public class DraftViewDetail : ProcessAuditEvent
    {
        public int? SubmissionId { get; set; }
        public string DraftName { get; set; }
    }

    /// <summary>Recorded when a form was created.</summary>
    public class FormCreate : ProcessAuditEvent
    {
        public int? FormId { get; set; }
        public string FormName { get; set; }
    }

    /// <summary>Recorded when a form was deleted.</summary>
    public class FormDelete : ProcessAuditEvent
    {
        public int? FormId { get; set; }
        public string FormName { get; set; }
    }

    /// <summary>Recorded when the instances of an insights report were downloaded.</summary>
    public class InsightsReportInstancesDownload : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when the instances of an insights report were viewed.</summary>
    public class InsightsReportInstancesView : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when the tasks of an insights report were downloaded.</summary>
    public class InsightsReportTasksDownload : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when the tasks of an insights report were viewed.</summary>
    public class InsightsReportTasksView : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when an insights report was viewed.</summary>
    public class InsightsReportView : ProcessAuditEvent
    {
        public string ReportType { get; set; }
    }

    /// <summary>Recorded when a list of business process instances was downloaded.</summary>
    public class InstanceDownloadList : ItemAuditEvent
    {
        public string Source { get; set; }
    }

    /// <summary>Recorded when a step of a business process instance was interrupted.</summary>
    public class InstanceInterruptStep : AuditEvent, IInstanceActionEvent
    {
        public object Instance { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when a step of a business process instance was restarted.</summary>
    public class InstanceRestartStep : AuditEvent, IInstanceActionEvent
    {
        public object Instance { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when a step of a business process instance was retried.</summary>
    public class InstanceRetryStep : AuditEvent, IInstanceActionEvent
    {
        public object Instance { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when a step of a business process instance was skipped.</summary>
    public class InstanceSkipStep : AuditEvent, IInstanceActionEvent
    {
        public object Instance { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when the values of variables of a business process instance were changed by hand (or refused).</summary>
    public class InstanceUpdateVariableValue : ItemAuditEvent
    {
        public int[] VariableIds { get; set; }
        public string[] VariableNames { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when a business process instance was stopped.</summary>
    public class InstanceStop : AuditEvent, IInstanceActionEvent
    {
        public object Instance { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when a list of business process instances was viewed.</summary>
    public class InstanceViewList : ProcessAuditEvent
    {
        public string Source { get; set; }
        public string Listing { get; set; }
    }

    /// <summary>Recorded when the LDAP server profile was configured.</summary>
    public class LDAPServerProfileConfigure : AuditEvent
    {
        public object Profile { get; set; }
    }

    /// <summary>Recorded when the LDAP server profile was deleted.</summary>
    public class LDAPServerProfileDelete : AuditEvent
    {
        public object Profile { get; set; }
    }

    /// <summary>Recorded when a landing page filter was copied.</summary>
    public class LandingFilterCopy : ItemAuditEvent
    {
        public int? CopyId { get; set; }
        public string CopyName { get; set; }
    }

    /// <summary>Recorded when a landing page filter was created.</summary>
    public class LandingFilterCreate : ItemAuditEvent
    {
        public object Landing { get; set; }
    }

    /// <summary>Recorded when a landing page filter was deleted.</summary>
    public class LandingFilterDelete : ItemAuditEvent
    {
    }

    /// <summary>Recorded when a landing page filter was modified.</summary>
    public class LandingFilterModify : ItemAuditEvent
    {
        public Change<object> Landing { get; set; }
    }

    /// <summary>Recorded when a named user was deleted.</summary>
    public class NamedUserDelete : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
    }

    /// <summary>Recorded when offline lookup tables were added to or removed from a business process.</summary>
    public class OfflineLookupTablesAddOrRemove : ItemAuditEvent
    {
        public string[] Added { get; set; }
        public string[] Removed { get; set; }
    }

    /// <summary>Recorded when a participant was added.</summary>
    public class ParticipantAdd : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
        public bool UploadCsvFile { get; set; }
    }

    /// <summary>Recorded when a participant was deleted.</summary>
    public class ParticipantDelete : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
    }

    /// <summary>Recorded when the licence of a participant was changed.</summary>
    public class ParticipantLicenseChange : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
    }

    /// <summary>Recorded when the participant settings were changed.</summary>
    public class ParticipantSettingsChange : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
        public Change<object> Settings { get; set; }
    }

    /// <summary>Recorded when a process overview report was downloaded.</summary>
    public class ProcessOverviewReportDownload : ProcessAuditEvent
    {
    }

    /// <summary>Recorded when access rights on a report were granted.</summary>
    public class ReportAccessRightsAdd : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a report were removed.</summary>
    public class ReportAccessRightsRemove : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when a report schedule was deleted.</summary>
    public class ReportScheduleDelete : ItemAuditEvent
    {
        public List<int> ProcessIds { get; set; }
        public List<string> ProcessNames { get; set; }
    }

    /// <summary>Recorded when a report schedule was created.</summary>
    public class ReportScheduleCreate : ReportAuditEvent
    {
        public int? CustomReportId { get; set; }
        public string CustomReportName { get; set; }
    }

    /// <summary>Recorded when a report schedule was changed.</summary>
    public class ReportScheduleChange : ReportAuditEvent
    {
    }

    /// <summary>Recorded when access rights on the snapshots of a report schedule were granted.</summary>
    public class ReportScheduleSnapshotsAccessRightsAdd : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on the snapshots of a report schedule were removed.</summary>
    public class ReportScheduleSnapshotsAccessRightsRemove : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a repository profile were granted.</summary>
    public class RepositoryProfileAccessRightsAdd : ItemAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a repository profile were removed.</summary>
    public class RepositoryProfileAccessRightsRemove : ItemAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when a repository profile was changed.</summary>
    public class RepositoryProfileChange : ItemAuditEvent
    {
        public Change<object> Profile { get; set; }
    }

    /// <summary>Recorded when a repository profile was created.</summary>
    public class RepositoryProfileCreate : ItemAuditEvent
    {
        public object Profile { get; set; }
        public bool IsGlobal { get; set; }
    }

    /// <summary>Recorded when a repository profile was deleted.</summary>
    public class RepositoryProfileDelete : ItemAuditEvent
    {
    }

    /// <summary>Recorded when business processes were added to or removed from a repository profile.</summary>
    public class RepositoryProfileProcessesAddOrRemove : ItemAuditEvent
    {
        public Dictionary<int, string> AddedProcesses { get; set; }
        public Dictionary<int, string> RemovedProcesses { get; set; }
    }

    /// <summary>Recorded when the roles of a user or group were changed.</summary>
    public class RoleChange : AuditEvent, IAccountEvent
    {
        public object Account { get; set; }
    }

    /// <summary>Recorded when a user signed in.</summary>
    public class SessionLogin : AuditEvent
    {
        public string UserSid { get; set; }
        public string IpAddress { get; set; }
    }

    /// <summary>Recorded when a user signed out.</summary>
    public class SessionLogout : AuditEvent
    {
        public string UserSid { get; set; }
    }

    /// <summary>Recorded when access rights on a report snapshot were granted.</summary>
    public class SnapshotAccessRightsAdd : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when access rights on a report snapshot were removed.</summary>
    public class SnapshotAccessRightsRemove : ReportAuditEvent, IAccessRightEvent
    {
        public string AccountName { get; set; }
        public string AccountSid { get; set; }
        public string AccountType { get; set; }
    }

    /// <summary>Recorded when a report snapshot was created.</summary>
    public class SnapshotCreate : ReportAuditEvent
    {
        public int? CustomReportId { get; set; }
        public string CustomReportName { get; set; }
    }

    /// <summary>Recorded when a report snapshot was deleted.</summary>
    public class SnapshotDelete : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a report snapshot was downloaded.</summary>
    public class SnapshotDownload : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a report snapshot was renamed.</summary>
    public class SnapshotRename : ReportAuditEvent
    {
        public Change<string> Name { get; set; }
    }

    /// <summary>Recorded when a report snapshot was viewed.</summary>
    public class SnapshotView : ReportAuditEvent
    {
    }

    /// <summary>Recorded when a synchronization of a group's members was started.</summary>
    public class SynchronizeGroupMembersTrigger : AuditEvent
    {
        public string GroupType { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>Recorded when a task was completed.</summary>
    public class TaskComplete : AuditEvent
    {
        public object Task { get; set; }
    }

    /// <summary>Recorded when a list of tasks was downloaded.</summary>
    public class TaskDownloadList : ItemAuditEvent
    {
        public string Source { get; set; }
    }

    /// <summary>Recorded when the due date of a task was changed.</summary>
    public class TaskEditDueDate : AuditEvent, ITaskActionEvent
    {
        public object Task { get; set; }
    }

    /// <summary>Recorded when the priority of a task was changed.</summary>
    public class TaskEditPriority : AuditEvent, ITaskActionEvent
    {
        public object Task { get; set; }
    }

    /// <summary>Recorded when a task was reassigned.</summary>
    public class TaskReassign : AuditEvent, ITaskActionEvent
    {
        public object Task { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>Recorded when the details of a task were viewed.</summary>
    public class TaskViewDetail : AuditEvent
    {
        public object Task { get; set; }
    }

    /// <summary>Recorded when a list of tasks was viewed.</summary>
    public class TaskViewList : ProcessAuditEvent
    {
        public string Listing { get; set; }
    }

    /// <summary>Recorded when a team was created.</summary>
    public class TeamCreate : AuditEvent, ITeamEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Team { get; set; }
    }

    /// <summary>Recorded when a team was deleted.</summary>
    public class TeamDelete : AuditEvent, ITeamEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Team { get; set; }
    }

    /// <summary>Recorded when a team was exported.</summary>
    public class TeamExport : AuditEvent, ITeamEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Team { get; set; }
    }

    /// <summary>Recorded when a team was imported.</summary>
    public class TeamImport : AuditEvent, ITeamEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Team { get; set; }
    }

    /// <summary>Recorded when a member was added to a team.</summary>
    public class TeamMemberAdd : AuditEvent, ITeamEvent, ITeamMemberEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Member { get; set; }
    }

    /// <summary>Recorded when a member was removed from a team.</summary>
    public class TeamMemberRemove : AuditEvent, ITeamEvent, ITeamMemberEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Member { get; set; }
    }

    /// <summary>Recorded when the roles of a team member were modified.</summary>
    public class TeamMemberRolesModify : AuditEvent, ITeamEvent, ITeamMemberEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Member { get; set; }
        public object Roles { get; set; }
    }

    /// <summary>Recorded when the options of a team were changed.</summary>
    public class TeamOptionsChange : AuditEvent, ITeamEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public Change<object> Options { get; set; }
    }

    /// <summary>Recorded when a team role was added.</summary>
    public class TeamRoleAdd : AuditEvent, ITeamEvent, ITeamRoleEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Role { get; set; }
    }

    /// <summary>Recorded when a team role was changed.</summary>
    public class TeamRoleChange : AuditEvent, ITeamEvent, ITeamRoleEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Role { get; set; }
        public object Changes { get; set; }
    }

    /// <summary>Recorded when a team role was deleted.</summary>
    public class TeamRoleDelete : AuditEvent, ITeamEvent, ITeamRoleEvent
    {
        public int? TeamId { get; set; }
        public string TeamName { get; set; }
        public object Role { get; set; }
    }

    /// <summary>Recorded when an image was added to a theme.</summary>
    public class ThemeImageAdd : ItemAuditEvent
    {
    }

    /// <summary>Recorded when an image of a theme was deleted.</summary>
    public class ThemeImageDelete : ItemAuditEvent
    {
    }

    /// <summary>Recorded when a synchronization of the users was started by hand.</summary>
    public class UsersManualTriggerSynchronize : AuditEvent
    {
    }

    /// <summary>Recorded when the data maintenance settings of a variable were changed.</summary>
    public class VariableDataMaintenanceSettingsChange : ProcessAuditEvent
    {
        public int? VariableId { get; set; }
        public string VariableName { get; set; }
        public Change<string> DataMaintenance { get; set; }
    }

    /// <summary>Recorded when a variable was deleted.</summary>
    public class VariableDelete : ProcessAuditEvent
    {
        public int? VariableId { get; set; }
        public string VariableName { get; set; }
    }

    /// <summary>Recorded when a variable was renamed.</summary>
    public class VariableRename : ProcessAuditEvent
    {
        public int? VariableId { get; set; }
        public Change<string> Name { get; set; }
    }
}
