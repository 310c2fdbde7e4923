using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>How a report summarizes a variable.</summary>
    public enum AggregationType
    {
        None = 0,
        Count = 1,
        Sum = 2,
        Average = 3,
        Min = 4,
        Max = 5
    }

    /// <summary>A summary a report shows: an operation over a regular column or a group of process variables.</summary>
    [DataContract(Name = "aggregationParameter", Namespace = "")]
    public class DataAggregationParameter
    {
        [DataMember(Name = "regularColumnId", Order = 0, EmitDefaultValue = false)]
        public ReportRegularColumnName? RegularColumnId { get; set; }
        [DataMember(Name = "attributesGroupingId", Order = 1, EmitDefaultValue = false)]
        public Guid? AttributesGroupingId { get; set; }
        [DataMember(Name = "operation", Order = 2)]
        public AggregationType Operation { get; set; }
        [DataMember(Name = "displayName", Order = 3, EmitDefaultValue = false)]
        public string DisplayName { get; set; }
    }

    /// <summary>A grouping of a report's rows: by a regular column or a group of process variables (dates also by year).</summary>
    [DataContract(Name = "dataGroupingParameter", Namespace = "")]
    public class DataGroupingParameter
    {
        [DataMember(Name = "regularColumnId", Order = 0, EmitDefaultValue = false)]
        public ReportRegularColumnName? RegularColumnId { get; set; }
        [DataMember(Name = "attributesGroupingId", Order = 1, EmitDefaultValue = false)]
        public Guid? AttributesGroupingId { get; set; }
        [DataMember(Name = "alsoByYear", Order = 2)]
        public bool AlsoByYear { get; set; }
    }

    /// <summary>One condition of an older report's filter: a column, a comparison and a value.</summary>
    [DataContract(Name = "viewFilter", Namespace = "")]
    public class ViewFilter
    {
        public ViewFilter(string columnName, string comparison, string value)
        {
            ColumnName = columnName;
            Comparison = comparison;
            Value = value;
        }

        [DataMember(Name = "columnName", Order = 0)]
        public string ColumnName { get; set; }
        [DataMember(Name = "comparison", Order = 1)]
        public string Comparison { get; set; }
        [DataMember(Name = "value", Order = 2)]
        public string Value { get; set; }
    }

    /// <summary>The filter of a report part: conditions that all hold (or any, with <see cref="MatchAny"/>).</summary>
    [DataContract(Name = "filter", Namespace = "")]
    public partial class DataFilter
    {
        [DataMember(Name = "matchAny", Order = 0)]
        public bool MatchAny { get; set; }
        [DataMember(Name = "conditions", Order = 1)]
        public List<ViewFilter> Conditions { get; set; } = new List<ViewFilter>();
    }

    /// <summary>The conversions of older process files' report definitions.</summary>
    public static partial class DataFilterUtils
    {
        /// <summary>The column an older report named by text (a regular column's name, else a variable's grouping id), at <paramref name="rank"/>; none when it names neither.</summary>
        public static ColumnParameter ConvertToColumnParameter(string column, int rank)
        {
            if (Enum.TryParse(column, true, out ReportRegularColumnName regular) && Enum.IsDefined(typeof(ReportRegularColumnName), regular))
            {
                return new ColumnParameter { RegularColumnId = regular, Rank = rank };
            }
            if (Guid.TryParse(column, out Guid grouping))
            {
                return new ColumnParameter { AttributesGroupingId = grouping, Rank = rank };
            }
            return null;
        }

        /// <summary>The filter that holds all the older report's conditions.</summary>
        public static DataFilter ConvertToDataFilter(List<ViewFilter> filters)
        {
            return new DataFilter { Conditions = filters.ToList() };
        }
    }

    [CollectionDataContract(Name = "subViews", ItemName = "subView", Namespace = "")]
    public class SubViewList : List<SubViewProfile>
    {
    }

    /// <summary>The rest of a report part: its filter, sorts, summaries, grouping and charts, and its row once written.</summary>
    public partial class SubViewProfile
    {
        [DataMember(Name = "filter", Order = 2, EmitDefaultValue = false)]
        public DataFilter Filter { get; set; }
        [DataMember(Name = "sorts", Order = 3, EmitDefaultValue = false)]
        public List<SortParameter> Sorts { get; set; }
        [DataMember(Name = "aggregations", Order = 4, EmitDefaultValue = false)]
        public List<DataAggregationParameter> Aggregations { get; set; }
        [DataMember(Name = "groupBy", Order = 5, EmitDefaultValue = false)]
        public List<DataGroupingParameter> GroupBy { get; set; }
        [DataMember(Name = "alsoByYear", Order = 6)]
        public bool AlsoByYear { get; set; }
        [DataMember(Name = "reportType", Order = 7)]
        public ReportType ReportType { get; set; }

        /// <summary>The charts of the part (the web application's chart settings).</summary>
        [IgnoreDataMember]
        public IList Charts { get; set; }

        /// <summary>The part's row (report_subview), once <see cref="ViewProfile.CreateDataInDb"/> wrote it.</summary>
        [IgnoreDataMember]
        public report_subview ReportSubView { get; set; }

        /// <summary>Takes the columns, ranked in their order from 0.</summary>
        public void UpdateReportColumns(List<ColumnParameter> columns)
        {
            Columns = (columns ?? new List<ColumnParameter>()).OrderBy(c => c.Rank).ToList();
            for (int i = 0; i < Columns.Count; i++)
            {
                Columns[i].Rank = i;
            }
        }

        /// <summary>Takes the sorts of the columns the part shows (by a regular column or a variable grouping it has).</summary>
        public void UpdateReportSortings(List<SortParameter> sorts)
        {
            Sorts = (sorts ?? new List<SortParameter>()).Where(s => Columns == null || Columns.Any(c => c.RegularColumnId == s.RegularColumnId && c.AttributesGroupingId == s.AttributesGroupingId)).ToList();
        }

        /// <summary>Takes the summaries.</summary>
        public void UpdateReportAggregations(List<DataAggregationParameter> aggregations)
        {
            Aggregations = (aggregations ?? new List<DataAggregationParameter>()).ToList();
        }

        /// <summary>Takes the grouping; a date grouping also by year when <paramref name="alsoByYear"/>.</summary>
        public void UpdateReportGrouping(List<DataGroupingParameter> groupBy, bool alsoByYear)
        {
            GroupBy = (groupBy ?? new List<DataGroupingParameter>()).ToList();
            AlsoByYear = alsoByYear;
            GroupBy.ForEach(g => g.AlsoByYear = alsoByYear);
        }
    }

    /// <summary>The write side of a report (cf_view_profile_by_bp with its processes, viewers and parts).</summary>
    public partial class ViewProfile
    {
        /// <summary>
        /// Writes the report as a new one: its name, unique id and processes (<see cref="BpList"/>), the users and groups of
        /// <see cref="Users"/> found here (by SID) as its viewers, and a row for each part; saves, and returns the new view id
        /// (also in <see cref="ViewId"/>, and each part's row in its <see cref="SubViewProfile.ReportSubView"/>).
        /// </summary>
        public int CreateDataInDb(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            var view = new cf_view_profile_by_bp
            {
                view_name = Name,
                unique_id = UniqueId == Guid.Empty ? Guid.NewGuid() : UniqueId,
                include_archived_inst = IncludeArchivedInst,
                is_deleted = false
            };
            var bpIds = (BpList ?? new List<ViewBusinessProcess>()).Select(b => b.Id).ToList();
            foreach (var bp in db.cf_business_processes.Where(b => bpIds.Contains(b.bp_id)).ToList())
            {
                view.cf_business_processes.Add(bp);
            }
            foreach (var viewer in Users ?? new ViewUserList())
            {
                if (viewer.tp == "g")
                {
                    var group = db.cf_usergroups.FirstOrDefault(g => g.sid == viewer.vl);
                    if (group != null)
                    {
                        view.cf_view_security.Add(new cf_view_security { user_group_id = group.group_id, type = 1 });
                    }
                }
                else
                {
                    var user = db.cf_users.FirstOrDefault(u => u.sid == viewer.vl);
                    if (user != null && view.cf_view_security.All(v => v.type != 0 || v.user_group_id != user.user_id))
                    {
                        view.cf_view_security.Add(new cf_view_security { user_group_id = user.user_id, type = 0 });
                    }
                }
            }
            foreach (var subView in SubViews ?? new List<SubViewProfile>())
            {
                subView.ReportSubView = new report_subview { type = (int)subView.ReportType };
                subView.WriteTo(db, subView.ReportSubView);
                view.report_subview.Add(subView.ReportSubView);
            }
            db.cf_view_profile_by_bp.Add(view);
            db.SaveChanges();
            ViewId = view.view_id;
            foreach (var subView in SubViews ?? new List<SubViewProfile>())
            {
                subView.SubViewId = subView.ReportSubView.subview_id;
                subView.WriteAttributesGroups(db);
            }
            db.SaveChanges();
            return view.view_id;
        }

        /// <summary>
        /// Marks the report <paramref name="viewId"/> deleted (saved with the next commit); a report that more than one business
        /// process shares only with <paramref name="deleteShared"/>. Whether it was deleted.
        /// </summary>
        public static bool DeleteDataInDb(IEntityContext appContext, int viewId, bool deleteShared)
        {
            var view = appContext.GetPersistenceContext().cf_view_profile_by_bp.FirstOrDefault(v => v.view_id == viewId && !v.is_deleted);
            if (view == null || (!deleteShared && view.cf_business_processes.Count > 1))
            {
                return false;
            }
            view.is_deleted = true;
            return true;
        }
    }
}
