/*
 * Builds audit event objects for the forms actions and hands them back unrecorded. Every event
 * starts in New, which sets the user agent and the acting user's name. Shared helpers then add one
 * group of fields: Process sets the business process, Report sets a report and its processes, Item
 * sets any id-and-name item, Account sets a participant, Team, Member and Role set team data, and
 * Grant sets the account an access right concerns. The public methods pick a helper and set their
 * own extra fields. The *Bulk methods run the same steps once per input element and return a list
 * that is already built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Forms.Auditing.Model;
using Obnevio.AuditTrail.Models;
using Obnevio.AuditTrail.Models.V1.Forms;

namespace Forms.Auditing.Event
{
    /// <summary>
    /// Makes the forms audit events: each from the request's user agent, the identity of the user who acted
    /// and the values of the action. A *Bulk method makes one event for each item of the action.
    /// Record them with AuditEventExtension.
    /// </summary>
    public static class FormsAuditEventFactory
    {
        /// <summary>A new event of the user (by the identity's name) with the user agent, happening now.</summary>
        private static T New<T>(string userAgent, IIdentity identity) where T : AuditEvent, new()
        {
            // The object initializer sets only UserAgent and UserName, so every other property
            // keeps its default until a helper or caller sets it. When identity is null, UserName
            // is null rather than an exception, so an anonymous caller still produces an event.
            return new T { UserAgent = userAgent, UserName = identity?.Name };
        }

        /// <summary>
        /// A process event with no extra fields: it carries only the process id and name that
        /// Process sets, beside the user agent and user name from New.
        /// </summary>
        public static BusinessProcessChangeErrorMessages BusinessProcessChangeErrorMessages(string userAgent, IIdentity identity, int? processId, string processName)
        {
            // Pairs with BusinessProcessDownloadErrorMessages further down, which is built the
            // same way, so the two differ only by their event type.
            return Process<BusinessProcessChangeErrorMessages>(userAgent, identity, processId, processName);
        }
        /// <summary>A new event of the process with the user agent and user.</summary>
        private static T Process<T>(string userAgent, IIdentity identity, int? processId, string processName) where T : AuditEvent, IProcessEvent, new()
        {
            // Process builds on New, so the process fields sit beside the user agent and user
            // name. The IProcessEvent constraint gives access to ProcessId and ProcessName without
            // knowing the concrete event type.
            T e = New<T>(userAgent, identity);
            e.ProcessId = processId;
            e.ProcessName = processName;
            return e;
        }

        /// <summary>A new event of the report (custom report or snapshot) and its business processes.</summary>
        private static T Report<T>(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null) where T : AuditEvent, IReportEvent, new()
        {
            // ActionId defaults to null, so view and download events (which pass no actionId)
            // carry no action id. Create, change, copy and delete events can pass one id to tie
            // several events of one action together.
            T e = New<T>(userAgent, identity);
            e.ReportId = reportId;
            e.ReportName = reportName;
            // ToList copies the ids into a new list at this point, so a lazy sequence is read only
            // once, and later changes to the caller's collection do not reach the event. A null
            // input stays null instead of becoming an empty list.
            e.ProcessIds = processIds?.ToList();
            e.ProcessNames = processNames?.ToList();
            e.ActionId = actionId;
            return e;
        }

        /// <summary>A new event of the item (theme, landing filter, data source, repository profile ...) by its id and name.</summary>
        private static T Item<T>(string userAgent, IIdentity identity, int? itemId, string itemName, Guid? actionId = null) where T : AuditEvent, IItemEvent, new()
        {
            // Item is the generic helper for any event keyed by an int? id and a name. Callers
            // with an int id, such as InstanceUpdateVariableValue, convert to int? implicitly, so
            // ItemId is always set there.
            T e = New<T>(userAgent, identity);
            e.ItemId = itemId;
            e.ItemName = itemName;
            e.ActionId = actionId;
            return e;
        }

        /// <summary>A new event of the account (user or group) of a participant action.</summary>
        private static T Account<T>(string userAgent, IIdentity identity, AuditAccountInfoModel account) where T : AuditEvent, IAccountEvent, new()
        {
            // The whole account model is stored as given. No id or name is copied out of it, so an
            // event whose account is null still builds.
            T e = New<T>(userAgent, identity);
            e.Account = account;
            return e;
        }

        /// <summary>The accounts that were given a right on the business process, one event each.</summary>
        public static IEnumerable<BusinessProcessAccessRightsAdd> BusinessProcessAccessRightsAddBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            // Select is followed by ToList, so all events are built here, once. A deferred query
            // would rebuild fresh event objects each time the result was enumerated, for example
            // once by the caller and again by AuditEventExtension.Record. A null accounts sequence
            // makes Select throw ArgumentNullException.
            return accounts.Select(a =>
            {
                BusinessProcessAccessRightsAdd e = ProcessAccessRight<BusinessProcessAccessRightsAdd>(userAgent, identity, processId, processName, a, actionId);
                // Add events take the account's RoleType, which is its role after the grant. The
                // change events below take ChangedRole instead, and the Remove event takes
                // RoleType again.
                e.Role = a.RoleType;
                return e;
            }).ToList();
        }

        /// <summary>The accounts whose role on the business process was changed, one event each.</summary>
        public static IEnumerable<BusinessProcessAccessRightsChange> BusinessProcessAccessRightsChangeBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a =>
            {
                BusinessProcessAccessRightsChange e = ProcessAccessRight<BusinessProcessAccessRightsChange>(userAgent, identity, processId, processName, a, actionId);
                // Each account's ChangedRole becomes the Role of its own event. So a bulk change
                // of three accounts gives three events, each with that account's new role.
                e.Role = a.ChangedRole;
                return e;
            }).ToList();
        }

        /// <summary>
        /// Single-account counterpart of the bulk Add and Change methods. The account must not be
        /// null, because ProcessAccessRight reads account.Name, and this method reads
        /// account.RoleType.
        /// </summary>
        public static BusinessProcessAccessRightsRemove BusinessProcessAccessRightsRemove(string userAgent, IIdentity identity, int? processId, string processName, AuditAccessRightModel account, Guid? actionId = null)
        {
            BusinessProcessAccessRightsRemove e = ProcessAccessRight<BusinessProcessAccessRightsRemove>(userAgent, identity, processId, processName, account, actionId);
            e.Role = account.RoleType;
            return e;
        }

        public static BusinessProcessAccessRightsSettingsChange BusinessProcessAccessRightsSettingsChange(string userAgent, IIdentity identity, int? processId, string processName, AuditProcessAccessRightModel oldProcessAccessModel, AuditProcessAccessRightModel newProcessAccessModel)
        {
            // The old and new settings models are stored side by side in two properties as given,
            // not wrapped in a Change<object> as the landing filter, data source and profile
            // changes are.
            BusinessProcessAccessRightsSettingsChange e = Process<BusinessProcessAccessRightsSettingsChange>(userAgent, identity, processId, processName);
            e.OldSettings = oldProcessAccessModel;
            e.NewSettings = newProcessAccessModel;
            return e;
        }

        public static BusinessProcessDownload BusinessProcessDownload(string userAgent, IIdentity identity, int? processId, string processName)
        {
            // A process event with no extra fields, like the other view and download events that
            // follow up to InsightsReportView.
            return Process<BusinessProcessDownload>(userAgent, identity, processId, processName);
        }

        public static BusinessProcessDownloadErrorMessages BusinessProcessDownloadErrorMessages(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<BusinessProcessDownloadErrorMessages>(userAgent, identity, processId, processName);
        }

        public static InsightsReportInstancesView InsightsReportInstancesView(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<InsightsReportInstancesView>(userAgent, identity, processId, processName);
        }

        public static InsightsReportInstancesDownload InsightsReportInstancesDownload(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<InsightsReportInstancesDownload>(userAgent, identity, processId, processName);
        }

        public static InsightsReportTasksView InsightsReportTasksView(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<InsightsReportTasksView>(userAgent, identity, processId, processName);
        }

        public static InsightsReportTasksDownload InsightsReportTasksDownload(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<InsightsReportTasksDownload>(userAgent, identity, processId, processName);
        }

        public static ProcessOverviewReportDownload ProcessOverviewReportDownload(string userAgent, IIdentity identity, int? processId, string processName)
        {
            return Process<ProcessOverviewReportDownload>(userAgent, identity, processId, processName);
        }

        public static InsightsReportView InsightsReportView(string userAgent, IIdentity identity, int? processId, string processName, AuditReportType reportType)
        {
            // The report type is stored as the enum member's name (the result of ToString), not as
            // its numeric value.
            InsightsReportView e = Process<InsightsReportView>(userAgent, identity, processId, processName);
            e.ReportType = reportType.ToString();
            return e;
        }

        /// <summary>The instances of a business process or of a snapshot (<paramref name="source"/>: "Process" or "Snapshot") were downloaded as a list.</summary>
        public static InstanceDownloadList InstanceDownloadList(string userAgent, IIdentity identity, int? sourceId, string sourceName, string source)
        {
            // This list download uses Item rather than Process. The source id and name therefore
            // land in ItemId and ItemName, which lets the same event describe either a process or
            // a snapshot, as Source tells.
            InstanceDownloadList e = Item<InstanceDownloadList>(userAgent, identity, sourceId, sourceName);
            e.Source = source;
            return e;
        }

        /// <summary>The tasks of a business process or of a snapshot (<paramref name="source"/>: "Process" or "Snapshot") were downloaded as a list.</summary>
        public static TaskDownloadList TaskDownloadList(string userAgent, IIdentity identity, int? sourceId, string sourceName, string source)
        {
            TaskDownloadList e = Item<TaskDownloadList>(userAgent, identity, sourceId, sourceName);
            e.Source = source;
            return e;
        }

        /// <summary>
        /// Note the argument order: source comes before processId here, but TaskViewList takes
        /// listing before processId. Callers passing values by position must follow each signature.
        /// </summary>
        public static InstanceViewList InstanceViewList(string userAgent, IIdentity identity, string source, int? processId, string processName, AuditListingAllProcess listing)
        {
            InstanceViewList e = Process<InstanceViewList>(userAgent, identity, processId, processName);
            e.Source = source;
            // The listing is stored as the name of the AuditListingAllProcess member, by ToString.
            e.Listing = listing.ToString();
            return e;
        }

        public static TaskViewList TaskViewList(string userAgent, IIdentity identity, AuditListingAllProcess listing, int? processId, string processName)
        {
            // Unlike InstanceViewList, no Source is set here; only the listing and the process
            // fields are stored.
            TaskViewList e = Process<TaskViewList>(userAgent, identity, processId, processName);
            e.Listing = listing.ToString();
            return e;
        }

        public static CustomReportView CustomReportView(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            // The report events from here to CustomReportChange differ only by type. The view and
            // download ones pass no actionId, so theirs stays null.
            return Report<CustomReportView>(userAgent, identity, reportId, reportName, processIds, processNames);
        }

        public static CustomReportDrilldownView CustomReportDrilldownView(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            return Report<CustomReportDrilldownView>(userAgent, identity, reportId, reportName, processIds, processNames);
        }

        public static CustomReportDownload CustomReportDownload(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            return Report<CustomReportDownload>(userAgent, identity, reportId, reportName, processIds, processNames);
        }

        public static CustomReportDrilldownDownload CustomReportDrilldownDownload(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            return Report<CustomReportDrilldownDownload>(userAgent, identity, reportId, reportName, processIds, processNames);
        }

        public static CustomReportCreate CustomReportCreate(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            return Report<CustomReportCreate>(userAgent, identity, reportId, reportName, processIds, processNames, actionId);
        }

        public static CustomReportChange CustomReportChange(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            return Report<CustomReportChange>(userAgent, identity, reportId, reportName, processIds, processNames, actionId);
        }

        /// <summary>A custom report was copied as the report <paramref name="copyId"/>.</summary>
        public static CustomReportCopy CustomReportCopy(string userAgent, IIdentity identity, int? reportId, string reportName, int? copyId, string copyName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            // The original report's id and name go into ReportId and ReportName through Report,
            // and the new copy's id and name into CopyId and CopyName.
            CustomReportCopy e = Report<CustomReportCopy>(userAgent, identity, reportId, reportName, processIds, processNames, actionId);
            e.CopyId = copyId;
            e.CopyName = copyName;
            return e;
        }

        /// <summary>The accounts that were given the right to view the custom report, one event each.</summary>
        public static IEnumerable<ReportAccessRightsAdd> ReportAccessRightsAddBulk(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            // Grant is used both for granting and for removing rights (see the Remove methods
            // below). It only fills the account name, SID and type. Each account's own ProcessIDs
            // and ProcessNames become its event's process lists, so accounts of one report can
            // list different processes.
            return accounts.Select(a => Grant(Report<ReportAccessRightsAdd>(userAgent, identity, reportId, reportName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        public static IEnumerable<CustomReportDelete> CustomReportDeleteBulk(string userAgent, IIdentity identity, IEnumerable<AuditReportModel> reports, Guid? actionId = null)
        {
            // Each deleted report brings its own id, name and process lists; only the user agent,
            // identity and actionId are shared by all events of the batch.
            return reports.Select(r => Report<CustomReportDelete>(userAgent, identity, r.ReportId, r.ReportName, r.ProcessIdList, r.ProcessNameList, actionId)).ToList();
        }

        public static SnapshotView SnapshotView(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            return Report<SnapshotView>(userAgent, identity, snapshotId, snapshotName, processIds, processNames);
        }

        public static SnapshotDownload SnapshotDownload(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            return Report<SnapshotDownload>(userAgent, identity, snapshotId, snapshotName, processIds, processNames);
        }

        public static SnapshotDelete SnapshotDelete(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            return Report<SnapshotDelete>(userAgent, identity, snapshotId, snapshotName, processIds, processNames, actionId);
        }

        /// <summary>A snapshot was taken of the custom report <paramref name="viewId"/>.</summary>
        public static SnapshotCreate SnapshotCreate(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, int? viewId, string viewName, IEnumerable<int> processIds, IEnumerable<string> processNames)
        {
            // The snapshot is the event's report: its id and name go through Report. The custom
            // report it was taken from is kept apart in CustomReportId and CustomReportName. No
            // actionId is passed, so it stays null.
            SnapshotCreate e = Report<SnapshotCreate>(userAgent, identity, snapshotId, snapshotName, processIds, processNames);
            e.CustomReportId = viewId;
            e.CustomReportName = viewName;
            return e;
        }

        /// <summary>The creation of the schedule <paramref name="schedulingId"/> of the custom report <paramref name="viewId"/>.</summary>
        public static ReportScheduleCreate ReportScheduleCreate(string userAgent, IIdentity identity, int? schedulingId, string scheduleName, int? viewId, string viewName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            // As with SnapshotCreate, the schedule is the event's report and the scheduled custom
            // report is stored separately. Unlike SnapshotCreate, an actionId can be passed here.
            ReportScheduleCreate e = Report<ReportScheduleCreate>(userAgent, identity, schedulingId, scheduleName, processIds, processNames, actionId);
            e.CustomReportId = viewId;
            e.CustomReportName = viewName;
            return e;
        }

        public static ReportScheduleChange ReportScheduleChange(string userAgent, IIdentity identity, int? schedulingId, string scheduleName, IEnumerable<int> processIds, IEnumerable<string> processNames, Guid? actionId = null)
        {
            // ReportScheduleChange sets no custom report fields, only the schedule and its process
            // lists.
            return Report<ReportScheduleChange>(userAgent, identity, schedulingId, scheduleName, processIds, processNames, actionId);
        }

        /// <summary>The accounts that were given the right to see the snapshots of the schedule, one event each.</summary>
        public static IEnumerable<ReportScheduleSnapshotsAccessRightsAdd> ReportScheduleSnapshotsAccessRightsAddBulk(string userAgent, IIdentity identity, int? schedulingId, string scheduleName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            // Built like ReportAccessRightsAddBulk: one event per account, with that account's own
            // process lists and its name, SID and group flag filled by Grant.
            return accounts.Select(a => Grant(Report<ReportScheduleSnapshotsAccessRightsAdd>(userAgent, identity, schedulingId, scheduleName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        /// <summary>The accounts that lost the right to see the snapshots of the schedule, one event each.</summary>
        public static IEnumerable<ReportScheduleSnapshotsAccessRightsRemove> ReportScheduleSnapshotsAccessRightsRemoveBulk(string userAgent, IIdentity identity, int? schedulingId, string scheduleName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a => Grant(Report<ReportScheduleSnapshotsAccessRightsRemove>(userAgent, identity, schedulingId, scheduleName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        /// <summary>The accounts that were given the right to see the snapshot, one event each.</summary>
        public static IEnumerable<SnapshotAccessRightsAdd> SnapshotAccessRightsAddBulk(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a => Grant(Report<SnapshotAccessRightsAdd>(userAgent, identity, snapshotId, snapshotName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        /// <summary>The accounts that lost the right to see the snapshot, one event each.</summary>
        public static IEnumerable<SnapshotAccessRightsRemove> SnapshotAccessRightsRemoveBulk(string userAgent, IIdentity identity, int? snapshotId, string snapshotName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a => Grant(Report<SnapshotAccessRightsRemove>(userAgent, identity, snapshotId, snapshotName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        /// <summary>The accounts that lost the right to view the custom report, one event each.</summary>
        public static IEnumerable<ReportAccessRightsRemove> ReportAccessRightsRemoveBulk(string userAgent, IIdentity identity, int? reportId, string reportName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a => Grant(Report<ReportAccessRightsRemove>(userAgent, identity, reportId, reportName, a.ProcessIDs, a.ProcessNames, actionId), a.Name, a.SID, a.AccountType == AuditAccountType.Group)).ToList();
        }

        public static IEnumerable<ReportScheduleDelete> ReportScheduleDeleteBulk(string userAgent, IIdentity identity, IEnumerable<AuditScheduleModel> schedules, Guid? actionId = null)
        {
            return schedules.Select(s =>
            {
                // Schedule deletion goes through Item instead of Report. The schedule is therefore
                // the event's ItemId and ItemName, and the process lists are set directly from the
                // schedule model without the ToList step that Report applies.
                ReportScheduleDelete e = Item<ReportScheduleDelete>(userAgent, identity, s.ScheduleId, s.ScheduleName, actionId);
                e.ProcessIds = s.ProcessIds;
                e.ProcessNames = s.ProcessNames;
                return e;
            }).ToList();
        }

        public static CustomThemeAdd CustomThemeAdd(string userAgent, IIdentity identity, int? themeId, string themeName)
        {
            return Item<CustomThemeAdd>(userAgent, identity, themeId, themeName);
        }

        public static CustomThemeOverwrite CustomThemeOverwrite(string userAgent, IIdentity identity, int? themeId, string themeName)
        {
            return Item<CustomThemeOverwrite>(userAgent, identity, themeId, themeName);
        }

        /// <summary>An image was added for themes (the image, when it was saved).</summary>
        public static ThemeImageAdd ThemeImageAdd(string userAgent, IIdentity identity, int? imageId = null, string fileName = null)
        {
            // Both values default to null, so an add whose image was never saved can still be
            // recorded, with no item id or name.
            return Item<ThemeImageAdd>(userAgent, identity, imageId, fileName);
        }

        public static ThemeImageDelete ThemeImageDelete(string userAgent, IIdentity identity, int? imageId, string fileName)
        {
            return Item<ThemeImageDelete>(userAgent, identity, imageId, fileName);
        }

        public static LandingFilterDelete LandingFilterDelete(string userAgent, IIdentity identity, int? landingId, string landingName)
        {
            return Item<LandingFilterDelete>(userAgent, identity, landingId, landingName);
        }

        /// <summary>A landing page filter was copied as the filter <paramref name="newId"/>.</summary>
        public static LandingFilterCopy LandingFilterCopy(string userAgent, IIdentity identity, int? landingId, string landingName, int? newId, string newName)
        {
            // The source filter becomes the item, and the new filter's id and name go into CopyId
            // and CopyName.
            LandingFilterCopy e = Item<LandingFilterCopy>(userAgent, identity, landingId, landingName);
            e.CopyId = newId;
            e.CopyName = newName;
            return e;
        }

        /// <summary>A landing page filter was created (a failure: not saved, with no id).</summary>
        public static LandingFilterCreate LandingFilterCreate(string userAgent, IIdentity identity, AuditLandingFilterModel landing)
        {
            // Forwards with a null id. The item name still comes from the model's Name, so a
            // failed create is recorded under the name it would have had.
            return LandingFilterCreate(userAgent, identity, null, landing);
        }

        public static LandingFilterCreate LandingFilterCreate(string userAgent, IIdentity identity, int? landingId, AuditLandingFilterModel landing)
        {
            // A null landing model gives a null item name instead of an exception; the model
            // itself is also stored whole in Landing.
            LandingFilterCreate e = Item<LandingFilterCreate>(userAgent, identity, landingId, landing?.Name);
            e.Landing = landing;
            return e;
        }

        public static LandingFilterModify LandingFilterModify(string userAgent, IIdentity identity, int? landingId, AuditLandingFilterModel oldLanding, AuditLandingFilterModel newLanding)
        {
            // The item name is taken from the new model, so a renamed filter is recorded under its
            // new name, while Landing keeps both versions in old-then-new order.
            LandingFilterModify e = Item<LandingFilterModify>(userAgent, identity, landingId, newLanding?.Name);
            e.Landing = new Change<object>(oldLanding, newLanding);
            return e;
        }

        /// <summary>The data maintenance (retention) settings were changed; the times are shown in <paramref name="timeZone"/>.</summary>
        public static DataMaintenanceSettingsChange DataMaintenanceSettingsChange(string userAgent, IIdentity identity, AduitDataMaintenanceModel oldSettings, AduitDataMaintenanceModel newSettings, TimeZoneInfo timeZone)
        {
            DataMaintenanceSettingsChange e = New<DataMaintenanceSettingsChange>(userAgent, identity);
            // Both settings snapshots are wrapped in one Change<object>, old first. The time zone
            // is stored only as its Id string, or null when no zone is given.
            e.Settings = new Change<object>(oldSettings, newSettings);
            e.TimeZone = timeZone?.Id;
            return e;
        }

        public static DataSourceDelete DataSourceDelete(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName)
        {
            return Item<DataSourceDelete>(userAgent, identity, dataSourceId, dataSourceName);
        }

        /// <summary>A data source was created (a failure: not saved, with no id).</summary>
        public static DataSourceCreate DataSourceCreate(string userAgent, IIdentity identity, AuditDataSourceInfo dataSource)
        {
            // Forwards with a null id and uses the data source's DisplayName as the item name. A
            // null model gives null for both and still builds the event.
            return DataSourceCreate(userAgent, identity, null, dataSource?.DisplayName, dataSource);
        }

        public static DataSourceCreate DataSourceCreate(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, AuditDataSourceInfo dataSource)
        {
            DataSourceCreate e = Item<DataSourceCreate>(userAgent, identity, dataSourceId, dataSourceName);
            e.DataSource = dataSource;
            return e;
        }

        public static DataSourceChange DataSourceChange(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, AuditDataSourceInfo oldDataSource, AuditDataSourceInfo newDataSource)
        {
            DataSourceChange e = Item<DataSourceChange>(userAgent, identity, dataSourceId, dataSourceName);
            // Old and new data source models are kept in one Change<object>. The item id and name
            // come from the separate arguments, not from either model.
            e.DataSource = new Change<object>(oldDataSource, newDataSource);
            return e;
        }

        public static DataSourceProcessesAddOrRemove DataSourceProcessesAddOrRemove(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, string[] addedProcesses, string[] removedProcesses, Guid? actionId = null)
        {
            // The added and removed arrays are stored as given. Either may be null or empty, since
            // nothing here checks them.
            DataSourceProcessesAddOrRemove e = Item<DataSourceProcessesAddOrRemove>(userAgent, identity, dataSourceId, dataSourceName, actionId);
            e.Added = addedProcesses;
            e.Removed = removedProcesses;
            return e;
        }

        public static OfflineLookupTablesAddOrRemove OfflineLookupTablesAddOrRemove(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, string[] addedTables, string[] removedTables)
        {
            OfflineLookupTablesAddOrRemove e = Item<OfflineLookupTablesAddOrRemove>(userAgent, identity, dataSourceId, dataSourceName);
            e.Added = addedTables;
            e.Removed = removedTables;
            return e;
        }

        public static DataSourceAccessRightsAdd DataSourceAccessRightsAdd(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, string accountName, string accountSid, bool isGroup, Guid? actionId = null)
        {
            // Single-account rights events for data sources and repository profiles pass the
            // account as separate name, SID and group flag arguments, not as an
            // AuditAccessRightModel, and go through Item rather than Process.
            return Grant(Item<DataSourceAccessRightsAdd>(userAgent, identity, dataSourceId, dataSourceName, actionId), accountName, accountSid, isGroup);
        }

        public static DataSourceAccessRightsRemove DataSourceAccessRightsRemove(string userAgent, IIdentity identity, int? dataSourceId, string dataSourceName, string accountName, string accountSid, bool isGroup, Guid? actionId = null)
        {
            return Grant(Item<DataSourceAccessRightsRemove>(userAgent, identity, dataSourceId, dataSourceName, actionId), accountName, accountSid, isGroup);
        }

        public static RepositoryProfileAccessRightsAdd RepositoryProfileAccessRightsAdd(string userAgent, IIdentity identity, int? profileId, string profileName, string accountName, string accountSid, bool isGroup, Guid? actionId = null)
        {
            return Grant(Item<RepositoryProfileAccessRightsAdd>(userAgent, identity, profileId, profileName, actionId), accountName, accountSid, isGroup);
        }

        public static RepositoryProfileAccessRightsRemove RepositoryProfileAccessRightsRemove(string userAgent, IIdentity identity, int? profileId, string profileName, string accountName, string accountSid, bool isGroup, Guid? actionId = null)
        {
            return Grant(Item<RepositoryProfileAccessRightsRemove>(userAgent, identity, profileId, profileName, actionId), accountName, accountSid, isGroup);
        }

        /// <summary>The accounts that were given access to the process overview (dashboard) of the business process, one event each.</summary>
        public static IEnumerable<ProcessOverviewAccessRightsAdd> ProcessOverviewAccessRightsAddBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            // These overview rights events go through ProcessAccessRight like the business process
            // ones, but set no Role, so only the account fields and actionId are added to the
            // process fields.
            return accounts.Select(a => ProcessAccessRight<ProcessOverviewAccessRightsAdd>(userAgent, identity, processId, processName, a, actionId)).ToList();
        }

        /// <summary>The accounts that lost access to the process overview (dashboard) of the business process, one event each.</summary>
        public static IEnumerable<ProcessOverviewAccessRightsRemove> ProcessOverviewAccessRightsRemoveBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<AuditAccessRightModel> accounts, Guid? actionId = null)
        {
            return accounts.Select(a => ProcessAccessRight<ProcessOverviewAccessRightsRemove>(userAgent, identity, processId, processName, a, actionId)).ToList();
        }

        private static T ProcessAccessRight<T>(string userAgent, IIdentity identity, int? processId, string processName, AuditAccessRightModel account, Guid? actionId) where T : AuditEvent, IProcessEvent, IAccessRightEvent, new()
        {
            // Builds the process event first, then lets Grant fill the account. ActionId is set
            // last because neither Process nor Grant sets it. The account must be non-null, since
            // its Name, SID and AccountType are read here.
            T e = Grant(Process<T>(userAgent, identity, processId, processName), account.Name, account.SID, account.AccountType == AuditAccountType.Group);
            e.ActionId = actionId;
            return e;
        }

        /// <summary>The account that was given or lost the access right of the event.</summary>
        private static T Grant<T>(T e, string accountName, string accountSid, bool isGroup) where T : AuditEvent, IAccessRightEvent
        {
            e.AccountName = accountName;
            e.AccountSid = accountSid;
            // The account type is stored as a string: isGroup true gives the name of
            // AuditAccountType.Group, false gives that of AuditAccountType.User.
            e.AccountType = (isGroup ? AuditAccountType.Group : AuditAccountType.User).ToString();
            return e;
        }

        public static RepositoryProfileDelete RepositoryProfileDelete(string userAgent, IIdentity identity, int? profileId, string profileName)
        {
            return Item<RepositoryProfileDelete>(userAgent, identity, profileId, profileName);
        }

        /// <summary>A repository profile was created (<paramref name="isGlobal"/>: a global profile, not a process's).</summary>
        public static RepositoryProfileCreate RepositoryProfileCreate(string userAgent, IIdentity identity, AuditRepoProfileModel profile, bool isGlobal)
        {
            // The profile's own id and name become the item id and name. A null profile yields
            // null for both and still builds the event.
            RepositoryProfileCreate e = Item<RepositoryProfileCreate>(userAgent, identity, profile?.ProfileId, profile?.ProfileName);
            e.Profile = profile;
            e.IsGlobal = isGlobal;
            return e;
        }

        public static RepositoryProfileChange RepositoryProfileChange(string userAgent, IIdentity identity, AuditRepoProfileModel oldProfile, AuditRepoProfileModel newProfile)
        {
            // Id and name come from the new profile, so a rename is recorded under the new name;
            // both versions go into one Change<object>.
            RepositoryProfileChange e = Item<RepositoryProfileChange>(userAgent, identity, newProfile?.ProfileId, newProfile?.ProfileName);
            e.Profile = new Change<object>(oldProfile, newProfile);
            return e;
        }

        /// <summary>Business processes (by id: name) started or stopped using the repository profile.</summary>
        public static RepositoryProfileProcessesAddOrRemove RepositoryProfileProcessesAddOrRemove(string userAgent, IIdentity identity, int? profileId, string profileName, Dictionary<int, string> addedProcesses, Dictionary<int, string> removedProcesses, Guid? actionId = null)
        {
            RepositoryProfileProcessesAddOrRemove e = Item<RepositoryProfileProcessesAddOrRemove>(userAgent, identity, profileId, profileName, actionId);
            // The dictionaries map process id to process name and are stored as given.
            e.AddedProcesses = addedProcesses;
            e.RemovedProcesses = removedProcesses;
            return e;
        }

        public static SessionLogin SessionLogin(string userAgent, string userSid, string userName, string ipAddress)
        {
            // Session events bypass New because no IIdentity exists here. The user name, SID and,
            // for login, the IP address are passed in directly, and the same initializer form as
            // New sets them.
            return new SessionLogin { UserAgent = userAgent, UserName = userName, UserSid = userSid, IpAddress = ipAddress };
        }

        public static SessionLogout SessionLogout(string userAgent, string userSid, string userName)
        {
            return new SessionLogout { UserAgent = userAgent, UserName = userName, UserSid = userSid };
        }

        public static UsersManualTriggerSynchronize UsersManualTriggerSynchronize(string userAgent, IIdentity identity)
        {
            // Carries only what New sets: the user agent and the acting user's name.
            return New<UsersManualTriggerSynchronize>(userAgent, identity);
        }

        /// <summary>The members of all groups, or of the group <paramref name="groupName"/>, were synchronized.</summary>
        public static SynchronizeGroupMembersTrigger SynchronizeGroupMembersTrigger(string userAgent, IIdentity identity, AuditSynchronizeGroupType groupType, string groupName = null)
        {
            SynchronizeGroupMembersTrigger e = New<SynchronizeGroupMembersTrigger>(userAgent, identity);
            // The group type is stored as its enum member name. The group name stays null when not
            // given, which stands for all groups.
            e.GroupType = groupType.ToString();
            e.GroupName = groupName;
            return e;
        }

        public static DraftViewDetail DraftViewDetail(string userAgent, IIdentity identity, int? submissionId, string draftName, int? processId, string processName)
        {
            // The draft's submission id and name sit beside the process fields set by Process.
            DraftViewDetail e = Process<DraftViewDetail>(userAgent, identity, processId, processName);
            e.SubmissionId = submissionId;
            e.DraftName = draftName;
            return e;
        }

        public static TaskViewDetail TaskViewDetail(string userAgent, IIdentity identity, AuditTaskModel task)
        {
            // No process or item fields are set here; everything about the task is in the task
            // model stored whole.
            TaskViewDetail e = New<TaskViewDetail>(userAgent, identity);
            e.Task = task;
            return e;
        }

        public static TaskComplete TaskComplete(string userAgent, IIdentity identity, AuditTaskCompleteModel task)
        {
            TaskComplete e = New<TaskComplete>(userAgent, identity);
            e.Task = task;
            return e;
        }

        /// <summary>A participant's settings were changed (a failure: no change was made).</summary>
        public static ParticipantSettingsChange ParticipantSettingsChange(string userAgent, IIdentity identity, AuditAccountInfoModel account)
        {
            // Passes the same model as old and new, so the recorded Change has two equal sides.
            return ParticipantSettingsChange(userAgent, identity, account, account);
        }

        public static ParticipantSettingsChange ParticipantSettingsChange(string userAgent, IIdentity identity, AuditAccountInfoModel oldAccount, AuditAccountInfoModel newAccount)
        {
            // Account holds the new model, while Settings holds the old and new pair for
            // comparison.
            ParticipantSettingsChange e = Account<ParticipantSettingsChange>(userAgent, identity, newAccount);
            e.Settings = new Change<object>(oldAccount, newAccount);
            return e;
        }

        public static IEnumerable<ParticipantDelete> ParticipantDeleteBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts)
        {
            // The four participant bulk methods from here to RoleChangeBulk build one Account
            // event per model. They take no actionId, so their events carry none.
            return accounts.Select(a => Account<ParticipantDelete>(userAgent, identity, a)).ToList();
        }

        public static IEnumerable<NamedUserDelete> NamedUserDeleteBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts)
        {
            return accounts.Select(a => Account<NamedUserDelete>(userAgent, identity, a)).ToList();
        }

        public static IEnumerable<ParticipantLicenseChange> ParticipantLicenseChangeBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts)
        {
            return accounts.Select(a => Account<ParticipantLicenseChange>(userAgent, identity, a)).ToList();
        }

        public static IEnumerable<RoleChange> RoleChangeBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts)
        {
            return accounts.Select(a => Account<RoleChange>(userAgent, identity, a)).ToList();
        }


        public static ParticipantAdd ParticipantAdd(string userAgent, IIdentity identity, UploadCsvFile uploadCsvFile = UploadCsvFile.False)
        {
            ParticipantAdd e = New<ParticipantAdd>(userAgent, identity);
            // Maps the UploadCsvFile enum to a bool: only UploadCsvFile.True gives true, and any
            // other value gives false.
            e.UploadCsvFile = uploadCsvFile == UploadCsvFile.True;
            return e;
        }

        public static IEnumerable<ParticipantAdd> ParticipantAddBulk(string userAgent, IIdentity identity, IEnumerable<AuditAccountInfoModel> accounts, UploadCsvFile uploadCsvFile = UploadCsvFile.False)
        {
            return accounts.Select(a =>
            {
                // Each account gets its own event through the single ParticipantAdd, so all events
                // of the batch share the same upload flag. Account is set afterwards, since
                // ParticipantAdd takes no account.
                ParticipantAdd e = ParticipantAdd(userAgent, identity, uploadCsvFile);
                e.Account = a;
                return e;
            }).ToList();
        }

        /// <summary>A new event of the team.</summary>
        private static T Team<T>(string userAgent, IIdentity identity, AuditTeamModel team, Guid? actionId = null) where T : AuditEvent, ITeamEvent, new()
        {
            T e = New<T>(userAgent, identity);
            // A null team (as TeamImport allows by default) leaves TeamId and TeamName null
            // instead of throwing.
            e.TeamId = team?.Id;
            e.TeamName = team?.Name;
            e.ActionId = actionId;
            return e;
        }

        /// <summary>A new event of the team and one of its members.</summary>
        private static T Member<T>(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamMemberModel member, Guid? actionId = null) where T : AuditEvent, ITeamEvent, ITeamMemberEvent, new()
        {
            // Member and Role both start from Team, so team id, name and actionId are set before
            // the member or role is added.
            T e = Team<T>(userAgent, identity, team, actionId);
            e.Member = member;
            return e;
        }

        /// <summary>A new event of the team and one of its roles.</summary>
        private static T Role<T>(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamRoleModel role, Guid? actionId = null) where T : AuditEvent, ITeamEvent, ITeamRoleEvent, new()
        {
            T e = Team<T>(userAgent, identity, team, actionId);
            e.Role = role;
            return e;
        }

        public static TeamCreate TeamCreate(string userAgent, IIdentity identity, AuditTeamModel team, Guid? actionId = null)
        {
            TeamCreate e = Team<TeamCreate>(userAgent, identity, team, actionId);
            // Besides the id and name that Team copies out, the whole team model is stored in
            // Team.
            e.Team = team;
            return e;
        }

        public static TeamDelete TeamDelete(string userAgent, IIdentity identity, AuditTeamModel team)
        {
            TeamDelete e = Team<TeamDelete>(userAgent, identity, team);
            e.Team = team;
            return e;
        }

        public static TeamExport TeamExport(string userAgent, IIdentity identity, AuditTeamModel team)
        {
            TeamExport e = Team<TeamExport>(userAgent, identity, team);
            e.Team = team;
            return e;
        }

        /// <summary>A team was imported (a failure before the file was read: no team).</summary>
        public static TeamImport TeamImport(string userAgent, IIdentity identity, AuditTeamModel team = null, Guid? actionId = null)
        {
            // Both team and actionId are optional. With no team the event holds null id, name and
            // Team.
            TeamImport e = Team<TeamImport>(userAgent, identity, team, actionId);
            e.Team = team;
            return e;
        }

        public static TeamOptionsChange TeamOptionsChange(string userAgent, IIdentity identity, AuditTeamModel oldTeam, AuditTeamModel newTeam, Guid? actionId = null)
        {
            // The id and name come from the new team; Options keeps the old and new models as one
            // Change<object>.
            TeamOptionsChange e = Team<TeamOptionsChange>(userAgent, identity, newTeam, actionId);
            e.Options = new Change<object>(oldTeam, newTeam);
            return e;
        }

        public static IEnumerable<TeamMemberAdd> TeamMemberAddBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamMemberModel> members, Guid? actionId = null)
        {
            // One Member event per member model, all sharing the team and actionId.
            return members.Select(m => Member<TeamMemberAdd>(userAgent, identity, team, m, actionId)).ToList();
        }

        public static TeamMemberRemove TeamMemberRemove(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamMemberModel member, Guid? actionId = null)
        {
            return Member<TeamMemberRemove>(userAgent, identity, team, member, actionId);
        }

        public static IEnumerable<TeamMemberRemove> TeamMemberRemoveBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamMemberModel> members, Guid? actionId = null)
        {
            // Reuses the single TeamMemberRemove per member, so single and bulk removals build
            // identical events.
            return members.Select(m => TeamMemberRemove(userAgent, identity, team, m, actionId)).ToList();
        }

        /// <summary>A team member's roles were changed (the change from the old to the new member).</summary>
        public static TeamMemberRolesModify TeamMemberRolesModify(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamMemberModel oldMember, AuditTeamMemberModel newMember, Guid? actionId = null)
        {
            // The member stored is the new one, and Roles holds the old and new member as a
            // Change<object>.
            TeamMemberRolesModify e = Member<TeamMemberRolesModify>(userAgent, identity, team, newMember, actionId);
            e.Roles = new Change<object>(oldMember, newMember);
            return e;
        }

        /// <summary>The roles of team members were changed (each member carrying its TeamMemberChanges).</summary>
        public static IEnumerable<TeamMemberRolesModify> TeamMemberRolesModifyBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamMemberModel> members, Guid? actionId = null)
        {
            return members.Select(m =>
            {
                TeamMemberRolesModify e = Member<TeamMemberRolesModify>(userAgent, identity, team, m, actionId);
                // Unlike the single method, Roles is not built from two members here: each
                // member's own TeamMemberChanges is stored as given.
                e.Roles = m.TeamMemberChanges;
                return e;
            }).ToList();
        }

        public static TeamRoleAdd TeamRoleAdd(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamRoleModel role, Guid? actionId = null)
        {
            return Role<TeamRoleAdd>(userAgent, identity, team, role, actionId);
        }

        public static IEnumerable<TeamRoleAdd> TeamRoleAddBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamRoleModel> roles, Guid? actionId = null)
        {
            // Delegates to TeamRoleAdd per role. TeamRoleDeleteBulk below does the same with
            // TeamRoleDelete.
            return roles.Select(r => TeamRoleAdd(userAgent, identity, team, r, actionId)).ToList();
        }

        public static TeamRoleDelete TeamRoleDelete(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamRoleModel role, Guid? actionId = null)
        {
            return Role<TeamRoleDelete>(userAgent, identity, team, role, actionId);
        }

        public static IEnumerable<TeamRoleDelete> TeamRoleDeleteBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamRoleModel> roles, Guid? actionId = null)
        {
            return roles.Select(r => TeamRoleDelete(userAgent, identity, team, r, actionId)).ToList();
        }

        public static TeamRoleChange TeamRoleChange(string userAgent, IIdentity identity, AuditTeamModel team, AuditTeamRoleModel oldRole, AuditTeamRoleModel newRole, Guid? actionId = null)
        {
            TeamRoleChange e = Role<TeamRoleChange>(userAgent, identity, team, newRole, actionId);
            // Only name and description are compared, each as its own Change<string>. A null old
            // or new role makes that side null. For example, renaming a role while keeping its
            // description gives a Change with two different names and a Change with two equal
            // descriptions.
            e.Changes = new AuditTeamRoleChanges(new Change<string>(oldRole?.RoleName, newRole?.RoleName), new Change<string>(oldRole?.Description, newRole?.Description));
            return e;
        }

        public static IEnumerable<TeamRoleChange> TeamRoleChangeBulk(string userAgent, IIdentity identity, AuditTeamModel team, IEnumerable<AuditTeamRoleChanges> changes, Guid? actionId = null)
        {
            return changes.Select(c =>
            {
                // This bulk form uses Team, not Role, so the event's Role is left unset. Each
                // ready-made AuditTeamRoleChanges is stored as given.
                TeamRoleChange e = Team<TeamRoleChange>(userAgent, identity, team, actionId);
                e.Changes = c;
                return e;
            }).ToList();
        }

        public static LDAPServerProfileConfigure LDAPServerProfileConfigure(string userAgent, IIdentity identity, AuditLdapServerProfileModel profile)
        {
            // LDAP profile events carry only the profile model besides the user agent and user
            // name.
            LDAPServerProfileConfigure e = New<LDAPServerProfileConfigure>(userAgent, identity);
            e.Profile = profile;
            return e;
        }

        public static LDAPServerProfileDelete LDAPServerProfileDelete(string userAgent, IIdentity identity, AuditLdapServerProfileModel profile)
        {
            LDAPServerProfileDelete e = New<LDAPServerProfileDelete>(userAgent, identity);
            e.Profile = profile;
            return e;
        }

        /// <summary>One event for each task (by resume id) of a bulk task action, with the task's change.</summary>
        private static IEnumerable<T> TaskAction<T>(string userAgent, IIdentity identity, IReadOnlyDictionary<Guid, AuditTaskActionChangesModel> tasks, Guid? actionId) where T : AuditEvent, ITaskActionEvent, new()
        {
            // Only the dictionary values become events; the Guid keys are not copied onto them.
            // ToList builds the events once, here.
            return tasks.Values.Select(t =>
            {
                T e = New<T>(userAgent, identity);
                e.Task = t;
                e.ActionId = actionId;
                return e;
            }).ToList();
        }

        public static IEnumerable<TaskEditDueDate> TaskEditDueDateBulk(string userAgent, IIdentity identity, IReadOnlyDictionary<Guid, AuditTaskActionChangesModel> tasks, Guid? actionId = null)
        {
            // The due date and priority bulk methods differ from each other only by event type.
            return TaskAction<TaskEditDueDate>(userAgent, identity, tasks, actionId);
        }

        public static IEnumerable<TaskEditPriority> TaskEditPriorityBulk(string userAgent, IIdentity identity, IReadOnlyDictionary<Guid, AuditTaskActionChangesModel> tasks, Guid? actionId = null)
        {
            return TaskAction<TaskEditPriority>(userAgent, identity, tasks, actionId);
        }

        public static IEnumerable<TaskReassign> TaskReassignBulk(string userAgent, IIdentity identity, IReadOnlyDictionary<Guid, AuditTaskActionChangesModel> tasks, string comment, Guid? actionId = null)
        {
            // TaskAction knows nothing of comments, so the comment is set afterwards on each event
            // of the list. ToList gives a concrete List for ForEach, and that list is also what is
            // returned.
            List<TaskReassign> events = TaskAction<TaskReassign>(userAgent, identity, tasks, actionId).ToList();
            events.ForEach(e => e.Comment = comment);
            return events;
        }

        /// <summary>The change of the values of the variables <paramref name="variableIds"/> (with their names) of an instance, with the comment given.</summary>
        public static InstanceUpdateVariableValue InstanceUpdateVariableValue(string userAgent, IIdentity identity, int instanceId, string instanceTitle, int[] variableIds, string[] variableFullNames, string comment)
        {
            // The int instanceId converts to the int? ItemId, and the instance title becomes the
            // item name. Ids and names are stored as two parallel arrays, not checked against each
            // other.
            InstanceUpdateVariableValue e = Item<InstanceUpdateVariableValue>(userAgent, identity, instanceId, instanceTitle);
            e.VariableIds = variableIds;
            e.VariableNames = variableFullNames;
            e.Comment = comment;
            return e;
        }

        /// <summary>A change of the values of an instance's variables, of no variable yet (a refused one).</summary>
        public static InstanceUpdateVariableValue InstanceUpdateVariableValue(string userAgent, IIdentity identity, int instanceId, string instanceTitle, string comment)
        {
            // Forwards with two empty arrays, not null, so readers of the event see zero
            // variables.
            return InstanceUpdateVariableValue(userAgent, identity, instanceId, instanceTitle, new int[0], new string[0], comment);
        }

        /// <summary>One event for each instance (or instance step) an administrator acted on, with the comment given.</summary>
        private static IEnumerable<T> InstanceAction<T>(string userAgent, IIdentity identity, IEnumerable<object> instances, string comment) where T : AuditEvent, IInstanceActionEvent, new()
        {
            // The typed model sequences (instances or steps) are accepted as IEnumerable<object>
            // through interface covariance. Each element is stored whole in Instance, with the one
            // shared comment.
            return instances.Select(i =>
            {
                T e = New<T>(userAgent, identity);
                e.Instance = i;
                e.Comment = comment;
                return e;
            }).ToList();
        }

        public static IEnumerable<InstanceStop> InstanceStopBulk(string userAgent, IIdentity identity, IEnumerable<AuditInstanceModel> instances, string comment)
        {
            // The stop method passes instance models; the four step methods below pass step models
            // to the same helper.
            return InstanceAction<InstanceStop>(userAgent, identity, instances, comment);
        }

        public static IEnumerable<InstanceRetryStep> InstanceRetryStepBulk(string userAgent, IIdentity identity, IEnumerable<AuditInstanceStepModel> steps, string comment)
        {
            return InstanceAction<InstanceRetryStep>(userAgent, identity, steps, comment);
        }

        public static IEnumerable<InstanceSkipStep> InstanceSkipStepBulk(string userAgent, IIdentity identity, IEnumerable<AuditInstanceStepModel> steps, string comment)
        {
            return InstanceAction<InstanceSkipStep>(userAgent, identity, steps, comment);
        }

        public static IEnumerable<InstanceInterruptStep> InstanceInterruptStepBulk(string userAgent, IIdentity identity, IEnumerable<AuditInstanceStepModel> steps, string comment)
        {
            return InstanceAction<InstanceInterruptStep>(userAgent, identity, steps, comment);
        }

        public static IEnumerable<InstanceRestartStep> InstanceRestartStepBulk(string userAgent, IIdentity identity, IEnumerable<AuditInstanceStepModel> steps, string comment)
        {
            return InstanceAction<InstanceRestartStep>(userAgent, identity, steps, comment);
        }

        /// <summary>A snapshot was renamed; when the rename failed its name stays the old one.</summary>
        public static SnapshotRename SnapshotRename(string userAgent, IIdentity identity, int? snapshotId, string newName, string oldName, IEnumerable<int> processIds, IEnumerable<string> processNames, bool renameFailed)
        {
            // For example, with old name A and new name B: if renameFailed is false, ReportName is
            // B and Name is the pair A to B; if it is true, ReportName is A and Name is A to A, so
            // no rename shows.
            SnapshotRename e = Report<SnapshotRename>(userAgent, identity, snapshotId, renameFailed ? oldName : newName, processIds, processNames);
            e.Name = new Change<string>(oldName, renameFailed ? oldName : newName);
            return e;
        }

        /// <summary>A variable of the process was renamed (a failure: no names).</summary>
        public static VariableRename VariableRename(string userAgent, IIdentity identity, int? processId, string processName, int? variableId, string oldName = null, string newName = null)
        {
            VariableRename e = Process<VariableRename>(userAgent, identity, processId, processName);
            e.VariableId = variableId;
            // With the defaults both sides are null, giving a Change of null to null alongside the
            // variable id.
            e.Name = new Change<string>(oldName, newName);
            return e;
        }

        /// <summary>Variables of the process (id, name) were deleted.</summary>
        public static IEnumerable<VariableDelete> VariableDeleteBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<Tuple<int, string>> variables)
        {
            return variables.Select(v =>
            {
                VariableDelete e = Process<VariableDelete>(userAgent, identity, processId, processName);
                // Item1 of each tuple is the variable id and Item2 its name, one event per tuple,
                // all with the same process.
                e.VariableId = v.Item1;
                e.VariableName = v.Item2;
                return e;
            }).ToList();
        }

        public static VariableDataMaintenanceSettingsChange VariableDataMaintenanceSettingsChange(string userAgent, IIdentity identity, int? processId, string processName, int? variableId, string variableName, string oldDataMaintenance, string newDataMaintenance)
        {
            VariableDataMaintenanceSettingsChange e = Process<VariableDataMaintenanceSettingsChange>(userAgent, identity, processId, processName);
            e.VariableId = variableId;
            e.VariableName = variableName;
            e.DataMaintenance = new Change<string>(oldDataMaintenance, newDataMaintenance);
            return e;
        }

        /// <summary>Forms (id, name) were created in the process.</summary>
        public static IEnumerable<FormCreate> FormCreateBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<Tuple<int, string>> forms, Guid? actionId = null)
        {
            return forms.Select(f =>
            {
                // Each form event gets its own id and name from the tuple (Item1 and Item2), plus
                // the shared process fields and actionId.
                FormCreate e = Process<FormCreate>(userAgent, identity, processId, processName);
                e.FormId = f.Item1;
                e.FormName = f.Item2;
                e.ActionId = actionId;
                return e;
            }).ToList();
        }

        /// <summary>Forms (by id, with their names in the same order) were deleted from the process.</summary>
        public static IEnumerable<FormDelete> FormDeleteBulk(string userAgent, IIdentity identity, int? processId, string processName, IEnumerable<int> formIds, IEnumerable<string> formNames, Guid? actionId = null)
        {
            // Zip pairs ids and names by position and stops at the shorter sequence. So 3 ids with
            // 2 names give 2 events, and the third id is not recorded.
            return formIds.Zip(formNames, (id, name) =>
            {
                FormDelete e = Process<FormDelete>(userAgent, identity, processId, processName);
                e.FormId = id;
                e.FormName = name;
                e.ActionId = actionId;
                return e;
            }).ToList();
        }
    }
}
