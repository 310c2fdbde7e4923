using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The snapshots of reports (static reports, webapi/v1/staticreport): taking one of a saved report (its rows as they are
    /// now), listing those the user may see, reading a page of a snapshot's rows, renaming, marking as favorite, sharing and
    /// deleting them. The callers check the user's right on each snapshot (AuthorizationServices.GetStaticReportAuthorization).
    /// </summary>
    public class StaticReportServices : ApiQueryServices
    {
        private const int ROWS_PER_READ = 500;

        public StaticReportServices(IWebApiContext webApiContext) : base(webApiContext)
        {
        }

        /// <summary>
        /// The snapshots of the business process <paramref name="bp_id"/> (0: of every process) that the user may see and whose
        /// name contains <paramref name="filter"/>, sorted by <paramref name="sort"/> then <paramref name="thenSortBy"/> ("name",
        /// "isFavorite", "dateCreated", "createdBy" or "id", followed by "_asc" or "_des"), the page of <paramref name="limit"/>
        /// (negative: all) from <paramref name="offset"/>, with how many the filter keeps.
        /// </summary>
        public StaticReportInstanceDCListResponse GetByBpId(int bp_id, string filter, int limit, int offset, string sort, string thenSortBy)
        {
            var repository = _WebApiContext.StaticReportRepository;
            IQueryable<cf_bp_static_reports> query = bp_id > 0 ? repository.GetStaticReportInstancesByBpId(bp_id) : _WebApiContext.AppContext.GetPersistenceContext().cf_bp_static_reports;
            var authorization = new AuthorizationServices(_WebApiContext);
            var favorites = new HashSet<int>(repository.GetFavoriteList(_WebApiContext.CurrentLogonUserStub.UserId));
            IEnumerable<StaticReportInstanceDC> reports = query.ToList()
                .Where(r => string.IsNullOrEmpty(filter) || (r.name ?? "").IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .Where(r => authorization.GetStaticReportAuthorization(r.sr_id).AccessType >= AccessType.READ)
                .Select(r => ConvertToDataContract(r, favorites.Contains(r.sr_id)))
                .ToList();

            IOrderedEnumerable<StaticReportInstanceDC> sorted = OrderBy(reports, sort, false);
            sorted = OrderBy(sorted, thenSortBy, true);
            IEnumerable<StaticReportInstanceDC> page = sorted.Skip(Math.Max(offset, 0));
            return new StaticReportInstanceDCListResponse
            {
                TotalCount = reports.Count(),
                StaticReportInstanceDCList = (limit >= 0 ? page.Take(limit) : page).ToList()
            };
        }

        /// <summary>
        /// The snapshot <paramref name="sr_id"/> with its columns and the page of <paramref name="limit"/> (negative: all) from
        /// <paramref name="offset"/> of its rows that have a value containing <paramref name="filter"/>, sorted by <paramref name="sort"/>
        /// ("id" or a column's id, followed by "_asc" or "_des"), whose values are compared as <paramref name="type"/> ("Int32",
        /// "Double", "DateTime", else as text); refused where there is no such snapshot or no such column.
        /// </summary>
        public StaticReportInstanceDC Get(int sr_id, string filter, int limit, int offset, string sort, string type)
        {
            var repository = _WebApiContext.StaticReportRepository;
            cf_bp_static_reports report = repository.GetStaticReportInstance(sr_id);
            if (report == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VIEW_INSTANCE_NOT_FOUND);
            }
            StaticReportInstanceDC result = ConvertToDataContract(report, repository.GetFavoriteList(_WebApiContext.CurrentLogonUserStub.UserId).Contains(sr_id));
            result.columns = string.IsNullOrEmpty(report.column_defs) ? new MetricColumnDCList() : JsonConvert.DeserializeObject<MetricColumnDCList>(report.column_defs);

            IEnumerable<StaticReportRowDC> rows = _WebApiContext.AppContext.GetPersistenceContext().static_report_data.Where(d => d.sr_id == sr_id).ToList()
                .Select(d => new StaticReportRowDC { id = d.isd, data = JsonConvert.DeserializeObject<List<object>>(d.row_json) ?? new List<object>() });
            if (!string.IsNullOrEmpty(filter))
            {
                rows = rows.Where(r => r.data.Any(v => v != null && Convert.ToString(v, CultureInfo.InvariantCulture).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0));
            }

            string column = SortColumn(sort);
            bool descending = IsDescending(sort);
            int index = -1;
            if (!string.Equals(column, "id", StringComparison.OrdinalIgnoreCase))
            {
                var columnIds = result.columns.Select(c => c.ID).ToList();
                index = columnIds.FindIndex(id => string.Equals(id, column, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.DATA_NOT_FOUND, new object[] { sort });
                }
            }
            Func<StaticReportRowDC, object> key = r => SortValue(index < 0 ? r.id : (index < r.data.Count ? r.data[index] : null), type);
            List<StaticReportRowDC> sortedRows = (descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
            IEnumerable<StaticReportRowDC> page = sortedRows.Skip(Math.Max(offset, 0));
            result.rows = (limit >= 0 ? page.Take(limit) : page).ToList();
            result.totalCount = sortedRows.Count;
            return result;
        }

        /// <summary>
        /// Takes a snapshot of the saved report <paramref name="newStaticReport"/>.view_id (its part sub_view_id): every row the
        /// report shows now, under its columns, over the report's processes; named as asked, else after the report and the time.
        /// A name that another snapshot has is refused. Returns the snapshot's id.
        /// </summary>
        public int CreateStaticReport(StaticReportInstanceDC newStaticReport)
        {
            var db = _WebApiContext.AppContext.GetPersistenceContext();
            cf_view_profile_by_bp view = db.cf_view_profile_by_bp.Include("cf_business_processes").FirstOrDefault(v => v.view_id == newStaticReport.view_id && !v.is_deleted);
            if (view == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoMetricFound);
            }
            string name = string.IsNullOrWhiteSpace(newStaticReport.name)
                ? view.view_name + " " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : newStaticReport.name.Trim();
            var repository = _WebApiContext.StaticReportRepository;
            if (repository.StaticReportExists(name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SpecifiedNameExists, new object[] { name });
            }

            // every row of the report, a page at a time
            var drilldown = new DrilldownServices(_WebApiContext, "all");
            InstanceMetricDCListResponse metrics = drilldown.Get(null, "", view.view_id, newStaticReport.sub_view_id, page: 1, pageSize: ROWS_PER_READ, isDownload: true);
            var rows = new List<InstanceMetricDC>(metrics.InstanceMetricDCList ?? new InstanceMetricDCList());
            for (int page = 2; rows.Count < metrics.TotalCount && (page - 1) * ROWS_PER_READ < metrics.TotalCount; page++)
            {
                rows.AddRange(drilldown.Get(null, "", view.view_id, newStaticReport.sub_view_id, page: page, pageSize: ROWS_PER_READ, isDownload: true).InstanceMetricDCList);
            }

            var user = _WebApiContext.CurrentLogonUserStub;
            cf_bp_static_reports report = repository.CreateNewStaticReportInstance(name, user.DisplayName ?? user.UserName, user.SID, view.view_name,
                view.cf_business_processes.Where(b => b.is_deleted != 1).ToList(), newStaticReport.report_type, newStaticReport.chart_type);
            report.chart_config = newStaticReport.chart_config;
            repository.SetColumnDefs(report.sr_id, JsonConvert.SerializeObject(metrics.MetricColumns ?? new MetricColumnDCList()));
            repository.InsertRows(report.sr_id, rows.Select(r => r.InstanceID.ToString(CultureInfo.InvariantCulture)).ToList(), rows.Select(r => r.RowData ?? new List<object>()).ToList());
            repository.SetSrInstanceStatus(report.sr_id, StaticReportStatus.Completed);
            _WebApiContext.AppContext.Commit();
            return report.sr_id;
        }

        /// <summary>Renames the snapshot; a name that is empty or that another snapshot has is refused.</summary>
        public void UpdateName(int sr_id, string newName)
        {
            if (string.IsNullOrEmpty(newName) || _WebApiContext.StaticReportRepository.StaticReportExists(sr_id, newName))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.SpecifiedNameExists, new object[] { newName });
            }
            _WebApiContext.StaticReportRepository.UpdateName(sr_id, newName);
        }

        /// <summary>Marks the snapshot as a favorite of the user, or no longer.</summary>
        public void SetFavorite(int user_id, int sr_id, bool isFav)
        {
            _WebApiContext.StaticReportRepository.SetFavorite(user_id, sr_id, isFav);
        }

        /// <summary>The SIDs of the users and groups the snapshots are shared with.</summary>
        public List<string> GetAccessRights(int[] srIds)
        {
            return _WebApiContext.StaticReportRepository.GetAccessRights(srIds).Select(s => s.user_group_sid).Distinct().ToList();
        }

        /// <summary>Shares each of the snapshots with exactly the users and groups of <paramref name="userGroupSids"/>.</summary>
        public void SetAccessRights(int[] srIds, string[] userGroupSids)
        {
            _WebApiContext.StaticReportRepository.SetAccessRights(srIds, userGroupSids ?? new string[0]);
        }

        /// <summary>Deletes the snapshots of the list that exist, with their rows, favorites and access rights.</summary>
        public void DeleteStaticReports(int[] srIds)
        {
            _WebApiContext.StaticReportRepository.DeleteStaticReports(_WebApiContext.StaticReportRepository.FilterExistingSnapshots(srIds).ToArray());
        }

        private static StaticReportInstanceDC ConvertToDataContract(cf_bp_static_reports report, bool isFavorite)
        {
            return new StaticReportInstanceDC
            {
                sr_id = report.sr_id,
                name = report.name,
                sr_def_name = report.sr_def_name,
                created_by = report.created_by,
                date_created = report.date_created,
                status = report.status,
                report_type = report.report_type,
                chart_type = report.chart_type,
                chart_config = report.chart_config,
                isFavorite = isFavorite,
                processes = report.static_report_process_mapping.Select(m => m.bp_name).ToList()
            };
        }

        private static IOrderedEnumerable<StaticReportInstanceDC> OrderBy(IEnumerable<StaticReportInstanceDC> reports, string sort, bool then)
        {
            Func<StaticReportInstanceDC, object> key;
            switch (SortColumn(sort).ToLowerInvariant())
            {
                case "isfavorite":
                    key = r => r.isFavorite;
                    break;
                case "datecreated":
                case "date":
                    key = r => r.date_created;
                    break;
                case "createdby":
                    key = r => (r.created_by ?? "").ToLowerInvariant();
                    break;
                case "id":
                    key = r => r.sr_id;
                    break;
                default:
                    key = r => (r.name ?? "").ToLowerInvariant();
                    break;
            }
            var ordered = reports as IOrderedEnumerable<StaticReportInstanceDC>;
            if (then && ordered != null)
            {
                return IsDescending(sort) ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
            }
            return IsDescending(sort) ? reports.OrderByDescending(key) : reports.OrderBy(key);
        }

        private static string SortColumn(string sort)
        {
            sort = sort ?? "";
            int separator = sort.LastIndexOf('_');
            return separator < 0 ? sort : sort.Substring(0, separator);
        }

        private static bool IsDescending(string sort)
        {
            return sort != null && sort.EndsWith("_des", StringComparison.OrdinalIgnoreCase);
        }

        // The value as the type compares it; a value that is not of the type sorts before the others.
        private static object SortValue(object value, string type)
        {
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (type)
            {
                case "Int32":
                case "Int64":
                    long number;
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : long.MinValue;
                case "Double":
                case "Decimal":
                    double real;
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real) ? real : double.MinValue;
                case "DateTime":
                    DateTime date;
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date) ? date : DateTime.MinValue;
                default:
                    return (text ?? "").ToLowerInvariant();
            }
        }
    }
}
