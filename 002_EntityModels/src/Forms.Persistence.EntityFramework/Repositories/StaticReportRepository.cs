using Newtonsoft.Json;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Static reports (snapshots): a report's definition, its column definitions and rows (one for each instance),
    /// the processes it covers, who may see it (users and groups by sid) and the users' favorites.
    /// </summary>
    public class StaticReportRepository : BaseRepository<cf_bp_static_reports>, IStaticReportRepository
    {
        public StaticReportRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public cf_bp_static_reports GetStaticReportInstance(int sr_id) { return Find(sr_id); }

        public cf_bp_static_reports GetStaticReportInstance(string name) { return All.FirstOrDefault(r => r.name == name); }

        /// <summary>The reports that cover the business process.</summary>
        public IQueryable<cf_bp_static_reports> GetStaticReportInstancesByBpId(int bp_id)
        {
            return All.Where(r => r.static_report_process_mapping.Any(m => m.bp_id == bp_id));
        }

        public bool StaticReportExists(int sr_id) { return All.Any(r => r.sr_id == sr_id); }

        public bool StaticReportExists(string name) { return All.Any(r => r.name == name); }

        /// <summary>True when another report than the given one has the name.</summary>
        public bool StaticReportExists(int sr_id, string name) { return All.Any(r => r.name == name && r.sr_id != sr_id); }

        /// <summary>Those of the ids whose report still exists.</summary>
        public List<int> FilterExistingSnapshots(int[] srIds) { return All.Where(r => srIds.Contains(r.sr_id)).Select(r => r.sr_id).ToList(); }

        /// <summary>Adds the report (being generated) over the processes, saved at once so that it has its id.</summary>
        public cf_bp_static_reports CreateNewStaticReportInstance(string name, string created_by, string created_by_sid, string sr_def_name, IEnumerable<cf_business_processes> processes, ReportType type, int? chart_type)
        {
            var report = new cf_bp_static_reports
            {
                name = name,
                created_by = created_by,
                created_by_sid = created_by_sid,
                sr_def_name = sr_def_name,
                report_type = type,
                chart_type = chart_type,
                status = StaticReportStatus.InProgress,
                date_created = DateTime.UtcNow
            };
            foreach (var bp in processes)
            {
                report.static_report_process_mapping.Add(new static_report_process_mapping { bp_id = bp.bp_id, bp_name = bp.name });
            }
            Set.Add(report);
            Save();
            return report;
        }

        public void SetColumnDefs(int sr_id, string cols) { Find(sr_id).column_defs = cols; }

        /// <summary>Adds the rows of the report: the values of each instance, under the instance's id.</summary>
        public void InsertRows(int sr_id, List<string> isds, List<List<object>> data)
        {
            for (int i = 0; i < isds.Count && i < data.Count; i++)
            {
                Context.static_report_data.Add(new static_report_data { sr_id = sr_id, isd = isds[i], row_json = JsonConvert.SerializeObject(data[i]) });
            }
        }

        public void SetSrInstanceStatus(int sr_id, StaticReportStatus status) { Find(sr_id).status = status; }

        public void UpdateName(int sr_id, string newName) { Find(sr_id).name = newName; }

        public List<int> GetFavoriteList(int user_id) { return Context.static_report_favorite.Where(f => f.user_id == user_id).Select(f => f.sr_id).ToList(); }

        public void SetFavorite(int user_id, int sr_id, bool isFav)
        {
            var favorite = Context.static_report_favorite.FirstOrDefault(f => f.user_id == user_id && f.sr_id == sr_id);
            if (isFav && favorite == null)
            {
                Context.static_report_favorite.Add(new static_report_favorite { user_id = user_id, sr_id = sr_id });
            }
            else if (!isFav && favorite != null)
            {
                Context.static_report_favorite.Remove(favorite);
            }
        }

        public List<static_report_security> GetAccessRights(int[] srIds)
        {
            return All.Where(r => srIds.Contains(r.sr_id)).SelectMany(r => r.static_report_security).ToList();
        }

        /// <summary>Makes the users and groups of the sids the only ones who may see each of the reports.</summary>
        public void SetAccessRights(int[] srIds, IEnumerable<string> userGroupSids)
        {
            var sids = userGroupSids.Distinct().ToList();
            var groupSids = new HashSet<string>(Context.cf_usergroups.Where(g => sids.Contains(g.sid)).Select(g => g.sid).ToList());
            foreach (var report in All.Where(r => srIds.Contains(r.sr_id)).ToList())
            {
                Context.static_report_security.RemoveRange(report.static_report_security.ToList());
                foreach (var sid in sids)
                {
                    report.static_report_security.Add(new static_report_security { user_group_sid = sid, type = groupSids.Contains(sid) ? 1 : 0 });
                }
            }
        }

        /// <summary>Deletes the reports with their rows, processes, access rights and favorites.</summary>
        public void DeleteStaticReports(int[] srList)
        {
            foreach (var report in All.Where(r => srList.Contains(r.sr_id)).ToList())
            {
                Context.static_report_data.RemoveRange(Context.static_report_data.Where(d => d.sr_id == report.sr_id));
                Context.static_report_favorite.RemoveRange(Context.static_report_favorite.Where(f => f.sr_id == report.sr_id));
                Context.static_report_security.RemoveRange(report.static_report_security.ToList());
                Context.static_report_process_mapping.RemoveRange(report.static_report_process_mapping.ToList());
                DeleteReportGenerationProgress(report.sr_id);
                Set.Remove(report);
            }
        }

        /// <summary>Forgets how far the generation of the report went.</summary>
        public void DeleteReportGenerationProgress(int sr_id)
        {
            Context.static_report_generation_progress.RemoveRange(Context.static_report_generation_progress.Where(p => p.sr_id == sr_id));
        }
    }
}
