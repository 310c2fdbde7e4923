using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>A condition of the instance list's filter: the column and the condition on it.</summary>
    public class ViewFilterCriterion
    {
        public string ColumnName { get; set; }
        public string Condition { get; set; }
    }

    /// <summary>A user (tp "u") or group (tp "g") as the instance list's page shows it: vl its SID, dn its name.</summary>
    public class ResultViewUser
    {
        public string vl { get; set; }
        public string dn { get; set; }
        public string tp { get; set; }
    }

    /// <summary>The report as the instance list of one business process reads it: the shown columns by name, the sort and the filter.</summary>
    public partial class ViewProfile
    {
        /// <summary>The column the list sorts by, and whether ascending; none when the report does not sort.</summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public string SortColumn { get; set; }
        [System.Runtime.Serialization.IgnoreDataMember]
        public bool? Sorted { get; set; }

        /// <summary>The names of the columns shown: a regular column's name or a variable group's id.</summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public List<string> Columns { get; set; } = new List<string>();

        /// <summary>The conditions of the report's filter, by column.</summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public List<ViewFilterCriterion> Filters { get; set; } = new List<ViewFilterCriterion>();

        /// <summary>
        /// Reads the report <paramref name="viewId"/> as the instance list shows it (its first part's columns, first sort and the
        /// conditions of its filter), or, for 0 or -1, the default list of <paramref name="bpid"/> with the columns the user
        /// <paramref name="sid"/> chose for it.
        /// </summary>
        public void GetDataFromDbIncludeDefault(IEntityContext appContext, string sid, int? bpid, int viewId)
        {
            GetDataFromDbIncludeDefault(appContext, sid, bpid, viewId, 0, false);
            if (viewId == 0 || viewId == -1)
            {
                Columns = cf_user_profile_by_bp.GetShownColumnList(appContext, sid, bpid);
                return;
            }
            var part = appContext.GetPersistenceContext().report_subview.Where(s => s.view_id == viewId).OrderBy(s => s.subview_id).FirstOrDefault();
            if (part == null)
            {
                return;
            }
            Columns = (FromJson<List<ColumnParameter>>(part.columns) ?? new List<ColumnParameter>()).OrderBy(c => c.Rank)
                .Select(c => ColumnName(c.RegularColumnId, c.AttributesGroupingId)).ToList();
            var sort = (FromJson<List<SortParameter>>(part.sorts) ?? new List<SortParameter>()).FirstOrDefault();
            if (sort != null)
            {
                SortColumn = ColumnName(sort.RegularColumnId, sort.AttributesGroupingId);
                Sorted = sort.Direction == SortDirection.Ascending;
            }
            var filter = string.IsNullOrWhiteSpace(part.filter) ? null : JToken.Parse(part.filter) as JObject;
            Filters = filter == null ? new List<ViewFilterCriterion>() : filter.Properties().Where(c => c.Value.Type == JTokenType.String)
                .Select(c => new ViewFilterCriterion { ColumnName = c.Name, Condition = (string)c.Value }).ToList();
        }

        private static string ColumnName(ReportRegularColumnName? regularColumn, Guid? attributesGroupingId)
        {
            return regularColumn.HasValue ? regularColumn.Value.ToString() : attributesGroupingId.ToString();
        }

        internal static T FromJson<T>(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
