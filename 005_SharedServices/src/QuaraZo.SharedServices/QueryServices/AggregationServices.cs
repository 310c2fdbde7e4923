using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaraZo.CommonUtils.DataFilter;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>
    /// The summary of a custom report's part (and its chart's data): the report's instances, as its drill-down list reads them
    /// (DrilldownServices), grouped by the part's grouping columns (a date by its month, also by year when the grouping says so),
    /// with the part's summaries (count, sum, average, min, max of a column) over each group.
    /// </summary>
    public class AggregationServices : InstanceMetricServices
    {
        public AggregationServices(IWebApiContext webApiContext, string instanceMetricFields, string reportingMode)
            : base(webApiContext, instanceMetricFields, reportingMode)
        {
        }

        /// <summary>
        /// The groups of the part <paramref name="subViewId"/> of the report <paramref name="viewId"/> (or the monitor of
        /// <paramref name="bpid"/>), ordered by their grouping values, page <paramref name="page"/> of <paramref name="pageSize"/>
        /// groups (every group when either is below 1, as the chart asks), dates in the time zone <paramref name="tz"/>.
        /// </summary>
        public InstancesAggregationResultDCResponse GetAggregationResults(int? bpid, int viewId, int subViewId, int page, int pageSize, string tz)
        {
            tz = tz ?? _WebApiContext.CurrentLogonUserStub.GetTimeZone().Id;
            _ViewProfile = new ViewProfile();
            // GetAuthorizationInfo takes the profile's BpList, so the profile is loaded first.
            _ViewProfile.GetDataFromDbIncludeDefault(_WebApiContext.AppContext, _CurrentUser?.SID, bpid, viewId, subViewId, false);
            GetAuthorizationInfo(_ViewProfile.BpList, viewId, false);

            var subView = _ViewProfile.GetSubViewProfile(subViewId);
            var groupBy = subView?.GroupBy ?? new List<DataGroupingParameter>();
            var aggregations = subView?.Aggregations ?? new List<DataAggregationParameter>();

            // The columns the instances are read with: the grouping columns, then the summarized ones.
            var columns = groupBy.Select(g => new ColumnParameter { RegularColumnId = g.RegularColumnId, AttributesGroupingId = g.AttributesGroupingId })
                .Concat(aggregations.Where(a => a.RegularColumnId != null || a.AttributesGroupingId != null)
                    .Select(a => new ColumnParameter { RegularColumnId = a.RegularColumnId, AttributesGroupingId = a.AttributesGroupingId }))
                .ToList();
            // Rank fixes the order of the drill-down's row data. Grouping values sit at 0 to
            // groupBy.Count - 1, then come the columns of the aggregations that have one, and the
            // index arithmetic below relies on this order.
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].Rank = i;
            }

            var response = new InstancesAggregationResultDCResponse
            {
                ReportName = _ViewProfile.Name,
                Columns = new MetricColumnDCList(),
                Results = new InstancesAggregationResultDCList()
            };
            if (viewId > 0)
            {
                response.ReportAccessType = _AuthorizationServices.GetReportAuthorization(viewId).AccessType;
            }
            // With nothing to group or summarize, the instances aren't read and TotalCount stays
            // unset.
            if (!groupBy.Any() && !aggregations.Any())
            {
                return response;
            }

            // All instances are read as one page, because grouping and the paging of groups happen
            // here.
            var instances = new DrilldownServices(_WebApiContext, "all")
                .Get(bpid, null, viewId, subViewId, columns, null, 1, int.MaxValue, true, "", tz, isDownload: true, noAuthCheck: true);
            var metricColumns = instances.MetricColumns?.ToList() ?? new List<MetricColumnDC>();
            var rows = instances.InstanceMetricDCList?.ToList() ?? new List<InstanceMetricDC>();

            for (int i = 0; i < groupBy.Count; i++)
            {
                response.Columns.Add(metricColumns.ElementAtOrDefault(i) ?? new MetricColumnDC { ID = ColumnId(groupBy[i].RegularColumnId, groupBy[i].AttributesGroupingId) });
            }
            int index = groupBy.Count;
            var aggregationIndexes = new List<int?>();
            foreach (var aggregation in aggregations)
            {
                bool hasColumn = aggregation.RegularColumnId != null || aggregation.AttributesGroupingId != null;
                var column = hasColumn ? metricColumns.ElementAtOrDefault(index) : null;
                // An aggregation without a column gets no index and counts 1 per instance. With
                // two groupings and the aggregations [count, sum of A, max of B], the indexes are
                // null, 2 and 3.
                aggregationIndexes.Add(hasColumn ? index++ : (int?)null);
                response.Columns.Add(new MetricColumnDC
                {
                    ID = ColumnId(aggregation.RegularColumnId, aggregation.AttributesGroupingId),
                    DisplayName = string.IsNullOrEmpty(aggregation.DisplayName) ? (aggregation.Operation + " " + column?.DisplayName).Trim() : aggregation.DisplayName,
                    DataType = aggregation.Operation == AggregationType.Count ? typeof(int).Name
                        : aggregation.Operation == AggregationType.Min || aggregation.Operation == AggregationType.Max ? column?.DataType : typeof(double).Name
                });
            }

            var groups = rows
                .GroupBy(r => string.Join("\u0001", groupBy.Select((g, i) => Convert.ToString(GroupValue(r.RowData.ElementAtOrDefault(i), metricColumns.ElementAtOrDefault(i)?.DataType, g.AlsoByYear), CultureInfo.InvariantCulture))))
                .Select(g => new InstancesAggregationResultDC
                {
                    RowData = groupBy.Select((p, i) => GroupValue(g.First().RowData.ElementAtOrDefault(i), metricColumns.ElementAtOrDefault(i)?.DataType, p.AlsoByYear))
                        .Concat(aggregations.Select((a, i) => Aggregate(a.Operation, g.Select(r => aggregationIndexes[i].HasValue ? r.RowData.ElementAtOrDefault(aggregationIndexes[i].Value) : 1))))
                        .ToList(),
                    InstanceCount = g.Count()
                })
                .OrderBy(g => string.Join("\u0001", g.RowData.Take(groupBy.Count).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))), StringComparer.OrdinalIgnoreCase)
                .ToList();

            response.TotalCount = groups.Count;
            // Page 3 of 20 skips 40 groups. A page past the end gives no results while TotalCount
            // still counts every group.
            var shown = page > 0 && pageSize > 0 ? groups.Skip((page - 1) * pageSize).Take(pageSize) : groups;
            foreach (var group in shown)
            {
                response.Results.Add(group);
            }
            return response;
        }

        private static string ColumnId(ReportRegularColumnName? regularColumnId, Guid? attributesGroupingId)
        {
            // The regular column's name wins when both ids are set; neither gives null.
            return regularColumnId?.ToString() ?? attributesGroupingId?.ToString();
        }

        /// <summary>The value an instance is grouped by: a date by its month ("2024-03" when also by year), several values joined.</summary>
        private static object GroupValue(object value, string dataType, bool alsoByYear)
        {
            var values = Values(value).ToList();
            // A date keeps only its month, so without AlsoByYear, March 2023 and March 2024 fall
            // into one group "03". A value that doesn't parse as a date is kept as it is.
            if (dataType == typeof(DateTime).Name)
            {
                values = values.Select(v => DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    ? date.ToString(alsoByYear ? "yyyy'-'MM" : "MM", CultureInfo.InvariantCulture) : v).ToList();
            }
            // An empty cell gives null, and a list gives one joined text, e.g. "a, b".
            return values.Count > 1 ? string.Join(", ", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))) : values.FirstOrDefault();
        }

        /// <summary>A summary of a column's values over a group's instances (their values, several for a repeated variable).</summary>
        private static object Aggregate(AggregationType operation, IEnumerable<object> rowValues)
        {
            var values = rowValues.SelectMany(Values).ToList();
            if (operation == AggregationType.Count)
            {
                // This counts values, not instances: a repeated variable with three values adds 3,
                // and an empty cell adds 0.
                return values.Count;
            }
            // Values that aren't numbers are left out of sum and average, and out of min and max
            // whenever any number exists. With no numbers, the sum is 0 and the average null.
            var numbers = values.Select(v => new { Value = v, Number = double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (double?)d : null })
                .Where(n => n.Number.HasValue).ToList();
            // min and max keep the value as the column gives it: a number by its size, else (dates, texts) in order
            var ordered = numbers.Any() ? numbers.OrderBy(n => n.Number).Select(n => n.Value).ToList()
                : values.OrderBy(v => DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    ? date.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture), StringComparer.Ordinal).ToList();
            switch (operation)
            {
                case AggregationType.Sum:
                    return numbers.Sum(n => n.Number.Value);
                case AggregationType.Average:
                    return numbers.Any() ? (object)numbers.Average(n => n.Number.Value) : null;
                case AggregationType.Min:
                    return ordered.FirstOrDefault();
                case AggregationType.Max:
                    return ordered.LastOrDefault();
                default:
                    return null;
            }
        }

        /// <summary>The values of a cell: none for an empty one, each of a list.</summary>
        private static IEnumerable<object> Values(object cell)
        {
            if (cell == null || cell as string == "")
            {
                return Enumerable.Empty<object>();
            }
            // A string is itself IEnumerable, so it is excluded here and kept whole.
            if (cell is IEnumerable list && !(cell is string))
            {
                return list.Cast<object>().Where(v => v != null && v as string != "");
            }
            return new[] { cell };
        }
    }
}
