using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>A group of process variables a report defines (one column for the variables of its processes): its id, name and variables.</summary>
    [DataContract(Name = "attributesGroup", Namespace = "")]
    public class AttributesGroupParameter
    {
        [DataMember(Name = "attributesGroupingId", Order = 0)]
        public Guid AttributesGroupingId { get; set; }
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }
        [DataMember(Name = "attributeIds", Order = 2)]
        public List<int> AttributeIds { get; set; } = new List<int>();
    }

    /// <summary>The report builder's side of a report part: its columns by name, its style and its own variable groups, read and written with report_subview.</summary>
    public partial class SubViewProfile
    {
        /// <summary>The names of the columns of a default list (a regular column's name or a variable group's id), as the user keeps them.</summary>
        [IgnoreDataMember]
        public List<string> ReportColumns { get; set; }

        /// <summary>
        /// A null style is left out of the written contract.
        /// </summary>
        [DataMember(Name = "styleJson", Order = 8, EmitDefaultValue = false)]
        public string StyleJson { get; set; }

        [DataMember(Name = "attributesGroups", Order = 9, EmitDefaultValue = false)]
        public List<AttributesGroupParameter> AttributesGroups { get; set; }

        /// <summary>The columns of <see cref="ReportColumns"/>, ranked in their order; names that are neither a regular column nor a group's id are left out.</summary>
        public List<ColumnParameter> ConvertColumnParameters()
        {
            // i is the name's position before unknown names are dropped. For ["a", "x", "b"] with
            // "x" unknown, "a" gets 0 and "b" gets 2.
            return (ReportColumns ?? new List<string>()).Select((c, i) => DataFilterUtils.ConvertToColumnParameter(c, i)).Where(c => c != null).ToList();
        }

        /// <summary>Deletes the part <paramref name="subViewId"/> with its charts and its own variable groups (saved with the next commit).</summary>
        public static void DeleteDataInDb(IEntityContext appContext, int subViewId)
        {
            var db = appContext.GetPersistenceContext();
            // The charts are loaded with the part so RemoveRange sees them all.
            var row = db.report_subview.Include("cf_bp_chart_config").FirstOrDefault(s => s.subview_id == subViewId);
            if (row == null)
            {
                return;
            }
            // The part's variable groups are found by subview_id, not through the row, so they are
            // removed separately.
            RemoveAttributesGroups(db, subViewId);
            db.cf_bp_chart_config.RemoveRange(row.cf_bp_chart_config.ToList());
            db.report_subview.Remove(row);
        }

        /// <summary>The part as its row keeps it, with its own variable groups.</summary>
        internal static SubViewProfile FromDb(IFormsEntities db, report_subview row)
        {
            // Groups hang off the part by subview_id, and their variables hang off the groups by
            // guid.
            var keys = db.attributes_grouping_key.Where(k => k.subview_id == row.subview_id).ToList();
            var keyIds = keys.Select(k => k.attributes_grouping_key_guid).ToList();
            var maps = db.attributes_grouping_map.Where(m => keyIds.Contains(m.attributes_grouping_key_guid)).ToList();
            return new SubViewProfile
            {
                SubViewId = row.subview_id,
                ReportType = (ReportType)row.type,
                Columns = ViewProfile.FromJson<List<ColumnParameter>>(row.columns) ?? new List<ColumnParameter>(),
                Sorts = ViewProfile.FromJson<List<SortParameter>>(row.sorts),
                Filter = string.IsNullOrWhiteSpace(row.filter) ? null : JsonConvert.DeserializeObject<DataFilter>(row.filter, new DataFilterNodeConverter()),
                GroupBy = ViewProfile.FromJson<List<DataGroupingParameter>>(row.group_by),
                Aggregations = ViewProfile.FromJson<List<DataAggregationParameter>>(row.aggregations),
                AlsoByYear = row.also_by_year == true,
                StyleJson = row.style_json,
                AttributesGroups = keys.Select(k => new AttributesGroupParameter
                {
                    AttributesGroupingId = k.attributes_grouping_key_guid,
                    Name = k.attributes_grouping_name,
                    AttributeIds = maps.Where(m => m.attributes_grouping_key_guid == k.attributes_grouping_key_guid).Select(m => m.attribute_id).ToList()
                }).ToList(),
                ReportSubView = row
            };
        }

        /// <summary>Writes the part's definition and charts into its row; its variable groups once the row has its id (<see cref="WriteAttributesGroups"/>).</summary>
        internal void WriteTo(IFormsEntities db, report_subview row)
        {
            row.type = (int)ReportType;
            // Null lists are stored as "[]", while a null filter is stored as null.
            row.columns = JsonConvert.SerializeObject(Columns ?? new List<ColumnParameter>());
            row.sorts = JsonConvert.SerializeObject(Sorts ?? new List<SortParameter>());
            row.filter = Filter == null ? null : JsonConvert.SerializeObject(Filter);
            row.group_by = JsonConvert.SerializeObject(GroupBy ?? new List<DataGroupingParameter>());
            row.aggregations = JsonConvert.SerializeObject(Aggregations ?? new List<DataAggregationParameter>());
            row.also_by_year = AlsoByYear;
            row.style_json = StyleJson;
            // Null charts leave the row's charts as they are. An empty list removes them all.
            if (Charts != null)
            {
                db.cf_bp_chart_config.RemoveRange(row.cf_bp_chart_config.ToList());
                foreach (var chart in Charts)
                {
                    // Each chart is read by the property names CategoryCol, SeriesCol and
                    // ChartOptions. A missing one gives null, and the options are kept as compact
                    // JSON.
                    var config = JObject.FromObject(chart);
                    row.cf_bp_chart_config.Add(new cf_bp_chart_config
                    {
                        category_col = (string)config["CategoryCol"],
                        series_col = (string)config["SeriesCol"],
                        chart_options = config["ChartOptions"]?.ToString(Formatting.None)
                    });
                }
            }
            // The row is kept so WriteAttributesGroups can take its id once it is saved.
            ReportSubView = row;
        }

        /// <summary>Replaces the part's own variable groups (attributes_grouping_key with its subview id, and their variables) by <see cref="AttributesGroups"/>.</summary>
        internal void WriteAttributesGroups(IFormsEntities db)
        {
            // This must run after SaveChanges. A new row's subview_id is 0 until then, and the
            // groups would be keyed to 0.
            SubViewId = ReportSubView.subview_id;
            RemoveAttributesGroups(db, SubViewId);
            foreach (var group in AttributesGroups ?? new List<AttributesGroupParameter>())
            {
                db.attributes_grouping_key.Add(new attributes_grouping_key { subview_id = SubViewId, attributes_grouping_key_guid = group.AttributesGroupingId, attributes_grouping_name = group.Name });
                // A variable repeated in a group is mapped once.
                foreach (var attributeId in group.AttributeIds.Distinct())
                {
                    db.attributes_grouping_map.Add(new attributes_grouping_map { attributes_grouping_key_guid = group.AttributesGroupingId, attribute_id = attributeId });
                }
            }
        }

        private static void RemoveAttributesGroups(IFormsEntities db, int subViewId)
        {
            var keyIds = db.attributes_grouping_key.Where(k => k.subview_id == subViewId).Select(k => k.attributes_grouping_key_guid).ToList();
            // The map rows are removed along with their keys, selected by the keys' guids.
            db.attributes_grouping_map.RemoveRange(db.attributes_grouping_map.Where(m => keyIds.Contains(m.attributes_grouping_key_guid)).ToList());
            db.attributes_grouping_key.RemoveRange(db.attributes_grouping_key.Where(k => k.subview_id == subViewId).ToList());
        }
    }

    /// <summary>The report builder's side of a report: reading the reports a user may build or see, and saving one.</summary>
    public partial class ViewProfile
    {
        /// <summary>The address the report links to, and whether the user marked it a favorite.</summary>
        public string ExternalUrl { get; set; }
        public bool Starred { get; set; }

        /// <summary>The rows of the report's parts.</summary>
        [IgnoreDataMember]
        public List<report_subview> ReportSubViews { get; set; }

        /// <summary>The reports (not deleted) of the business process, each read (with its parts when <paramref name="withReport"/>).</summary>
        public static IEnumerable<ViewProfile> GetAllViewProfilesByBPId(IEntityContext appContext, int bpId, bool withReport)
        {
            var viewIds = cf_view_profile_by_bp.GetAllViewProfilesByBPId(appContext, bpId).Where(v => !v.is_deleted).Select(v => v.view_id).ToList();
            // Each report is read separately, one read per id.
            return viewIds.Select(id => Read(appContext, id, withReport)).ToList();
        }

        /// <summary>
        /// The reports (not deleted) a user may see: those covering a business process of <paramref name="bpIds"/>, and those
        /// shared with the user <paramref name="userId"/> or one of the groups <paramref name="groupSids"/>; each read with its parts.
        /// </summary>
        public static List<ViewProfile> GetViewProfileByFilter(IEntityContext appContext, List<string> groupSids, List<int> bpIds, int userId)
        {
            var db = appContext.GetPersistenceContext();
            var sids = groupSids ?? new List<string>();
            var groupIds = db.cf_usergroups.Where(g => sids.Contains(g.sid)).Select(g => g.group_id).ToList();
            var ids = bpIds ?? new List<int>();
            // A security row of type 0 holds a user id in user_group_id, and type 1 holds a group
            // id, which matches AddViewers.
            var viewIds = db.cf_view_profile_by_bp.Where(v => !v.is_deleted && (v.cf_business_processes.Any(b => ids.Contains(b.bp_id))
                    || v.cf_view_security.Any(s => (s.type == 0 && s.user_group_id == userId) || (s.type == 1 && groupIds.Contains(s.user_group_id)))))
                .Select(v => v.view_id).ToList();
            return viewIds.Select(id => Read(appContext, id, true)).ToList();
        }

        private static ViewProfile Read(IEntityContext appContext, int viewId, bool withParts)
        {
            var profile = new ViewProfile();
            profile.GetDataFromDbIncludeDefault(appContext, null, null, viewId, 0, false);
            if (!withParts)
            {
                // The parts are read anyway and then replaced by an empty list.
                profile.SubViews = new List<SubViewProfile>();
            }
            return profile;
        }

        /// <summary>Takes the business processes the report covers, each once.</summary>
        public void SetBpList(List<ViewBusinessProcess> bpList)
        {
            // Duplicate ids keep their first entry. For example, ids [1, 2, 1] give [1, 2].
            BpList = (bpList ?? new List<ViewBusinessProcess>()).GroupBy(b => b.Id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Sets the part <paramref name="subViewId"/> (a new part when the report has none of that id) from what the report
        /// builder sends: its kind, filter (JSON), columns, sorts, grouping, summaries, charts, style and variable groups.
        /// </summary>
        public void SetSubViews(int? subViewId, int reportType, string filters, bool alsoByYear, string styleJson, List<ColumnParameter> columns,
            List<SortParameter> sorts, List<DataGroupingParameter> groupBy, List<DataAggregationParameter> aggregations, IList charts,
            List<AttributesGroupParameter> attributesGroups)
        {
            // A null or unknown id appends a part with SubViewId 0, which UpdateDataToDb saves as
            // a new row.
            var part = subViewId.HasValue ? GetSubViewProfile(subViewId.Value) : null;
            if (part == null)
            {
                part = new SubViewProfile();
                SubViews.Add(part);
            }
            part.ReportType = (ReportType)reportType;
            part.Filter = string.IsNullOrWhiteSpace(filters) ? null : JsonConvert.DeserializeObject<DataFilter>(filters, new DataFilterNodeConverter());
            part.UpdateReportColumns(columns);
            part.UpdateReportSortings(sorts);
            part.UpdateReportGrouping(groupBy, alsoByYear);
            part.UpdateReportAggregations(aggregations);
            part.Charts = charts;
            part.StyleJson = styleJson;
            // A null becomes an empty list, so saving removes the part's existing groups.
            part.AttributesGroups = attributesGroups ?? new List<AttributesGroupParameter>();
        }

        /// <summary>Fails (InvalidArgument) unless each variable group has a name and variables that exist and are not deleted.</summary>
        public void ValidateColumnAttributesGroups(IEntityContext appContext, List<AttributesGroupParameter> attributesGroups)
        {
            var db = appContext.GetPersistenceContext();
            foreach (var group in attributesGroups ?? new List<AttributesGroupParameter>())
            {
                var ids = (group.AttributeIds ?? new List<int>()).Distinct().ToList();
                // The ids are made distinct before counting. For ids {5, 7} with only 5 present
                // and not deleted, 1 ≠ 2 and the method throws.
                if (string.IsNullOrWhiteSpace(group.Name) || group.AttributesGroupingId == Guid.Empty || !ids.Any()
                    || db.cf_bp_dataset.Count(d => ids.Contains(d.attribute_id) && d.is_deleted != 1) != ids.Count)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidArgument, "attributesGroups");
                }
            }
        }

        /// <summary>
        /// True when every variable group the columns, sorts, grouping and summaries name is one of <paramref name="attributesGroups"/>
        /// or is kept in the database; fails (InvalidArgument) otherwise.
        /// </summary>
        public bool IsIndividualAttributesGroupsInDb(IEntityContext appContext, List<ColumnParameter> columns, List<SortParameter> sorts,
            List<DataGroupingParameter> groupBy, List<DataAggregationParameter> aggregations, List<AttributesGroupParameter> attributesGroups)
        {
            var own = (attributesGroups ?? new List<AttributesGroupParameter>()).Select(g => g.AttributesGroupingId).ToList();
            // Groups sent with this report are not looked up. Every other id must already exist in
            // the database.
            var named = GroupIds(columns, sorts, groupBy, aggregations).Where(id => !own.Contains(id)).Distinct().ToList();
            var kept = appContext.GetPersistenceContext().attributes_grouping_key.Where(k => named.Contains(k.attributes_grouping_key_guid))
                .Select(k => k.attributes_grouping_key_guid).Distinct().Count();
            if (kept != named.Count)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidArgument, "attributesGroupingId");
            }
            return true;
        }

        /// <summary>For a copy of a report: gives each of its own variable groups a new id, and the columns, sorts, grouping and summaries naming them the new ids.</summary>
        public void HandleCopyReport(IEntityContext appContext, List<ColumnParameter> columns, List<SortParameter> sorts,
            List<DataGroupingParameter> groupBy, List<DataAggregationParameter> aggregations, List<AttributesGroupParameter> attributesGroups)
        {
            foreach (var group in attributesGroups ?? new List<AttributesGroupParameter>())
            {
                var old = group.AttributesGroupingId;
                // The new id comes from GetAGKGuid as a string and is parsed.
                group.AttributesGroupingId = Guid.Parse(attributes_grouping_key.GetAGKGuid(appContext));
                // Only references to this group's old id change. Other ids and nulls pass through.
                Func<Guid?, Guid?> map = id => id == old ? group.AttributesGroupingId : id;
                (columns ?? new List<ColumnParameter>()).ForEach(c => c.AttributesGroupingId = map(c.AttributesGroupingId));
                (sorts ?? new List<SortParameter>()).ForEach(s => s.AttributesGroupingId = map(s.AttributesGroupingId));
                (groupBy ?? new List<DataGroupingParameter>()).ForEach(g => g.AttributesGroupingId = map(g.AttributesGroupingId));
                (aggregations ?? new List<DataAggregationParameter>()).ForEach(a => a.AttributesGroupingId = map(a.AttributesGroupingId));
            }
        }

        private static IEnumerable<Guid> GroupIds(List<ColumnParameter> columns, List<SortParameter> sorts, List<DataGroupingParameter> groupBy, List<DataAggregationParameter> aggregations)
        {
            return (columns ?? new List<ColumnParameter>()).Select(c => c.AttributesGroupingId)
                .Concat((sorts ?? new List<SortParameter>()).Select(s => s.AttributesGroupingId))
                .Concat((groupBy ?? new List<DataGroupingParameter>()).Select(g => g.AttributesGroupingId))
                .Concat((aggregations ?? new List<DataAggregationParameter>()).Select(a => a.AttributesGroupingId))
                .Where(id => id.HasValue).Select(id => id.Value);
        }

        /// <summary>
        /// Saves the report <see cref="ViewId"/> as the model holds it: its name, link, archived instances, business processes,
        /// viewers (the users and groups of <see cref="Users"/> found here by SID) and parts (new ones added), with their variable groups.
        /// </summary>
        public void UpdateDataToDb(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            // The links, viewers and parts are loaded so the clearing, removal and matching below
            // see all of them.
            var view = db.cf_view_profile_by_bp.Include("cf_business_processes").Include("cf_view_security").Include("report_subview.cf_bp_chart_config")
                .FirstOrDefault(v => v.view_id == ViewId && !v.is_deleted);
            if (view == null)
            {
                // A deleted report counts as missing.
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BPMonitorNotExist);
            }
            view.view_name = Name;
            view.external_url = ExternalUrl;
            view.include_archived_inst = IncludeArchivedInst;
            var bpIds = BpList.Select(b => b.Id).ToList();
            // The links are replaced as a whole. BpList ids with no process row are not linked,
            // and their entries keep their names.
            view.cf_business_processes.Clear();
            foreach (var bp in db.cf_business_processes.Where(b => bpIds.Contains(b.bp_id)).ToList())
            {
                view.cf_business_processes.Add(bp);
                // BpList takes each process's current name, and First finds it because every
                // linked id came from BpList.
                BpList.First(b => b.Id == bp.bp_id).Name = bp.name;
            }
            db.cf_view_security.RemoveRange(view.cf_view_security.ToList());
            AddViewers(db, view);
            foreach (var part in SubViews)
            {
                // A SubViewId of 0 always means a new row. Rows of the report that no part names
                // are left as they are.
                var row = part.SubViewId == 0 ? null : view.report_subview.FirstOrDefault(s => s.subview_id == part.SubViewId);
                if (row == null)
                {
                    row = new report_subview();
                    view.report_subview.Add(row);
                }
                part.WriteTo(db, row);
            }
            // The first save gives new parts their subview_id. The variable groups are written
            // only then and are stored by the second save.
            db.SaveChanges();
            SubViews.ForEach(p => p.WriteAttributesGroups(db));
            db.SaveChanges();
        }

        /// <summary>Adds the users and groups of <see cref="Users"/> found here (by SID) as the report's viewers, each once.</summary>
        internal void AddViewers(IFormsEntities db, cf_view_profile_by_bp view)
        {
            foreach (var viewer in Users ?? new ViewUserList())
            {
                // A viewer with tp "g" is a group, and any other value is a user. A SID found in
                // neither is skipped.
                int? id = viewer.tp == "g" ? db.cf_usergroups.Where(g => g.sid == viewer.vl).Select(g => (int?)g.group_id).FirstOrDefault()
                    : db.cf_users.Where(u => u.sid == viewer.vl).Select(u => (int?)u.user_id).FirstOrDefault();
                int type = viewer.tp == "g" ? 1 : 0;
                // The check covers viewers added earlier in this loop, so a viewer listed twice in
                // Users is added once.
                if (id.HasValue && !view.cf_view_security.Any(s => s.type == type && s.user_group_id == id.Value))
                {
                    view.cf_view_security.Add(new cf_view_security { user_group_id = id.Value, type = type });
                }
            }
        }
    }
}
