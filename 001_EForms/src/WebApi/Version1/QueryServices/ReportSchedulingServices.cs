/*
 * Lists the report e-mail schedules that the signed-in user may edit, and sets the user's schedule
 * favorites. GetReportScheduling loads every schedule with its subview and creator. It joins each
 * schedule to its report view and its timer, keeping a view only when it is not deleted and all of
 * its business processes are in the user's tenant. It then filters by text search and by edit
 * access, sorts with the private Sort, and pages the result. ConvertToDC fills only the response
 * fields chosen by the constructor's field list, converting trigger times from UTC into the user's
 * time zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using QuaraZo.SharedServices.QueryServices.QueryParameters;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>
    /// The report schedules the signed-in user may change (those of the reports the user administers, and the user's own of
    /// the reports the user may view): searched, sorted and paged, with the user's favorites.
    /// </summary>
    public class ReportSchedulingServices : ApiQueryServices
    {
        /// <summary>
        /// Decides which response fields ConvertToDC fills; it is built from the field list given
        /// to the constructor.
        /// </summary>
        private readonly IFieldsSelector _FieldSelector;
        /// <summary>
        /// Gives the access level of each schedule against its view; rows below Edit are dropped
        /// from the list.
        /// </summary>
        private readonly AuthorizationServices _AuthorizationServices;

        public ReportSchedulingServices(IWebApiContext webApiContext, string scheduling_fields)
        {
            // Sets the base class's context, which every query here reads for the database, the
            // favorites repository and the signed-in user.
            this._WebApiContext = webApiContext;
            this._FieldSelector = new BaseProcessQueryParameters(scheduling_fields);
            this._AuthorizationServices = new AuthorizationServices(webApiContext);
        }

        /// <summary>
        /// The schedules whose <paramref name="searchFields"/> (scheduling_name, created_by, report_name) contain
        /// <paramref name="search"/>, sorted by <paramref name="sortBy"/> then <paramref name="thenSortBy"/> (a field name with
        /// "_asc" or "_des"; last_trigger_time, next_trigger_time and is_favorite besides), <paramref name="limit"/> of them (0: all) from <paramref name="offset"/>.
        /// </summary>
        public ReportSchedulingDCListResponse GetReportScheduling(string search, string searchFields, int limit, int offset, string sortBy, string thenSortBy)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            var favorites = _WebApiContext.ReportSchedulingRepository.GetFavoriteList(_WebApiContext.CurrentLogonUserStub.UserId);
            // Every schedule is loaded into memory, so the filters, search and sorting below run
            // over the whole table. The subview supplies the view id, and the creator snapshot
            // supplies created_by.
            var schedulings = db.report_email_scheduling.Include("report_subview").Include("creator_snapshot").ToList();
            var viewIds = schedulings.Select(s => s.report_subview.view_id).Distinct().ToList();
            // A view with no business processes also passes the All test. Schedules whose view is
            // absent from this dictionary (deleted, or in another tenant) are dropped at the first
            // Where below.
            var views = db.cf_view_profile_by_bp.Include("cf_business_processes").Where(v => viewIds.Contains(v.view_id) && !v.is_deleted).ToList()
                .Where(v => v.cf_business_processes.All(bp => bp.tenant_id == _WebApiContext.CurrentLogonUserStub.TenantId)).ToDictionary(v => v.view_id);
            var schedulingIds = schedulings.Select(s => s.scheduling_id).ToList();
            // When several timers share a schedule id, only the first is kept; a schedule without
            // a timer gets a null Timer.
            var timers = db.email_report_timer.Where(t => schedulingIds.Contains(t.scheduling_id)).ToList().GroupBy(t => t.scheduling_id).ToDictionary(g => g.Key, g => g.First());

            // Example: " Scheduling_Name, report_name," gives ["scheduling_name", "report_name"].
            // With no fields and a non-empty search, no row matches.
            var searchIn = (searchFields ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim().ToLower()).ToList();
            // Only string values can match the search: a trigger time, is_favorite or an unknown
            // field name casts to null and is searched as "". The authorization check runs after
            // the search, once for each remaining row.
            var rows = schedulings.Where(s => views.ContainsKey(s.report_subview.view_id))
                .Select(s => new Row
                {
                    Scheduling = s,
                    View = views[s.report_subview.view_id],
                    Timer = timers.ContainsKey(s.scheduling_id) ? timers[s.scheduling_id] : null,
                    IsFavorite = favorites.Contains(s.scheduling_id)
                })
                .Where(r => string.IsNullOrEmpty(search) || searchIn.Any(f => (r.Field(f) as string ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(r => _AuthorizationServices.GetScheduleAuthorization(r.Scheduling.scheduling_id, r.View).AccessType >= AccessType.Edit)
                .ToList();

            // A missing or unknown sortBy falls back to last trigger time, newest first. Keys are
            // compared as objects and null sorts lowest, so schedules that have never triggered
            // come last in this default order.
            IOrderedEnumerable<Row> sorted = Sort(rows, sortBy, null) ?? Sort(rows, "last_trigger_time_des", null);
            // An unknown or missing thenSortBy leaves the order unchanged.
            sorted = Sort(rows, thenSortBy, sorted) ?? sorted;
            // Example: offset 20 with limit 10 gives rows 21 to 30; a limit of 0 or less returns
            // everything after the offset.
            var page = sorted.Skip(offset);
            if (limit > 0)
            {
                page = page.Take(limit);
            }

            var list = new ReportSchedulingDCList();
            list.AddRange(page.Select(ConvertToDC));
            // TotalCount counts every row that passed the filters, not just the rows on this page.
            return new ReportSchedulingDCListResponse { TotalCount = rows.Count, ReportSchedulingDCList = list };
        }

        /// <summary>Marks the schedule a favorite of the user, or unmarks it (saved with the context's next commit).</summary>
        public void SetFavorite(int userId, int schedulingId, bool isFav)
        {
            _WebApiContext.ReportSchedulingRepository.SetFavorite(userId, schedulingId, isFav);
        }

        // Sorts (or sorts further) by "field_asc" / "field_des"; null for no known field.
        private static IOrderedEnumerable<Row> Sort(List<Row> rows, string sorting, IOrderedEnumerable<Row> sorted)
        {
            // Splits at the last underscore so that field names containing underscores survive:
            // "next_trigger_time_des" gives field next_trigger_time, descending.
            int at = (sorting ?? "").LastIndexOf('_');
            // No underscore (at is -1) or a leading one (at is 0) names no field.
            if (at <= 0)
            {
                return null;
            }
            string field = sorting.Substring(0, at).ToLower();
            // Any suffix other than "des" sorts ascending, so "report_name_x" is ascending.
            bool descending = sorting.Substring(at + 1).ToLower() == "des";
            // A bare field name such as "report_name" splits to "report", which is not listed, so
            // null is returned.
            if (!new[] { "scheduling_name", "created_by", "report_name", "last_trigger_time", "next_trigger_time", "is_favorite" }.Contains(field))
            {
                return null;
            }
            Func<Row, object> key = r => r.Field(field);
            // With no earlier ordering this starts one; otherwise it adds a tie-breaking key to
            // the existing order.
            if (sorted == null)
            {
                return descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
            }
            return descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
        }

        private ReportSchedulingDC ConvertToDC(Row row)
        {
            var dc = new ReportSchedulingDC();
            // The signed-in user's time zone, fetched once for each converted row.
            var timeZone = _WebApiContext.CurrentLogonUserStub.GetTimeZone();
            if (_FieldSelector.IsSelected(() => dc.SchedulingId)) dc.SchedulingId = row.Scheduling.scheduling_id;
            if (_FieldSelector.IsSelected(() => dc.SchedulingName)) dc.SchedulingName = row.Scheduling.scheduling_name;
            if (_FieldSelector.IsSelected(() => dc.ViewId)) dc.ViewId = row.View.view_id;
            if (_FieldSelector.IsSelected(() => dc.SubViewId)) dc.SubViewId = row.Scheduling.subview_id;
            if (_FieldSelector.IsSelected(() => dc.ReportName)) dc.ReportName = row.View.view_name;
            if (_FieldSelector.IsSelected(() => dc.CreatedBy)) dc.CreatedBy = new UserStubDC(row.Scheduling.creator_snapshot);
            // Status 1 is the only value read as active.
            if (_FieldSelector.IsSelected(() => dc.IsActive)) dc.IsActive = row.Scheduling.status == 1;
            if (_FieldSelector.IsSelected(() => dc.IsFavorite)) dc.IsFavorite = row.IsFavorite;
            if (_FieldSelector.IsSelected(() => dc.LastTriggerTime) && row.Timer?.last_trigger_time != null)
            {
                // The stored time is marked as UTC before conversion; a missing timer or time
                // leaves the field unset.
                dc.LastTriggerTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(row.Timer.last_trigger_time.Value, DateTimeKind.Utc), timeZone);
            }
            if (_FieldSelector.IsSelected(() => dc.NextTriggerTime) && row.Timer?.next_trigger_time != null)
            {
                dc.NextTriggerTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(row.Timer.next_trigger_time.Value, DateTimeKind.Utc), timeZone);
            }
            return dc;
        }

        /// <summary>A schedule with its report, its timer (none before its first run is set) and whether it is a favorite.</summary>
        private class Row
        {
            public report_email_scheduling Scheduling;
            public cf_view_profile_by_bp View;
            public email_report_timer Timer;
            public bool IsFavorite;

            /// <summary>The value of a field the list searches or sorts by.</summary>
            public object Field(string field)
            {
                // The names are the lower-case forms that searchFields and the sort strings
                // produce; an unknown name gives null.
                switch (field)
                {
                    case "scheduling_name": return Scheduling.scheduling_name;
                    // Null when the schedule has no creator snapshot.
                    case "created_by": return Scheduling.creator_snapshot?.GetDisplayName();
                    case "report_name": return View.view_name;
                    case "last_trigger_time": return Timer?.last_trigger_time;
                    case "next_trigger_time": return Timer?.next_trigger_time;
                    case "is_favorite": return IsFavorite;
                    default: return null;
                }
            }
        }
    }
}
