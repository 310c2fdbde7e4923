/*
 * Manages static report snapshots. They can be found or checked for existence by id, name or both,
 * and created from a definition name with a set of business processes. Writers set the column
 * definitions, rows and status, and rename a report. Favorites, access rights and deletion are
 * also handled, several of them over arrays of report ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IStaticReportRepository : IEntityRepository<cf_bp_static_reports>
    {
        cf_bp_static_reports GetStaticReportInstance(int sr_id);
        cf_bp_static_reports GetStaticReportInstance(string name);
        IQueryable<cf_bp_static_reports> GetStaticReportInstancesByBpId(int bp_id);

        bool StaticReportExists(int sr_id);
        bool StaticReportExists(string name);
        bool StaticReportExists(int sr_id, string name);

        List<int> FilterExistingSnapshots(int[] srIds);

        cf_bp_static_reports CreateNewStaticReportInstance(string name, string created_by, string created_by_sid, string sr_def_name, IEnumerable<cf_business_processes> processes, ReportType type, int? chart_type);

        void SetColumnDefs(int sr_id, string cols);
        /// <summary>
        /// data holds one List&lt;object&gt; per row, and isds is passed next to it as a list of
        /// strings.
        /// </summary>
        void InsertRows(int sr_id, List<string> isds, List<List<object>> data);
        void SetSrInstanceStatus(int sr_id, StaticReportStatus status);
        void UpdateName(int sr_id, string newName);

        List<int> GetFavoriteList(int user_id);
        void SetFavorite(int user_id, int sr_id, bool isFav);

        List<static_report_security> GetAccessRights(int[] srIds);
        /// <summary>
        /// Access rights are set for several reports at once from one set of user and group SIDs.
        /// </summary>
        void SetAccessRights(int[] srIds, IEnumerable<string> userGroupSids);
        void DeleteStaticReports(int[] srList);

        void DeleteReportGenerationProgress(int sr_id);
    }
}
