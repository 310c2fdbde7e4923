using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>A business process a report covers.</summary>
    public class ViewBusinessProcess
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A part of a report (its list or a summary) with the columns it shows.</summary>
    [System.Runtime.Serialization.DataContract(Name = "subView", Namespace = "")]
    public partial class SubViewProfile
    {
        [System.Runtime.Serialization.DataMember(Name = "subViewId", Order = 0)]
        public int SubViewId { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "columns", Order = 1)]
        public List<ColumnParameter> Columns { get; set; }
    }

    /// <summary>A user (tp "u") or group (tp "g") who may view a report: vl its SID, dn its name.</summary>
    public class ViewUser
    {
        public string vl { get; set; }
        public string dn { get; set; }
        public string tp { get; set; }
    }

    public class ViewUserList : List<ViewUser>
    {
    }

    /// <summary>
    /// A report as the instance lists read it: the saved report (cf_view_profile_by_bp) with its processes and parts,
    /// or, for view id 0 or -1, the default monitor of one business process.
    /// </summary>
    public partial class ViewProfile
    {
        public int ViewId { get; set; }
        public bool IncludeArchivedInst { get; set; }
        public List<ViewBusinessProcess> BpList { get; set; } = new List<ViewBusinessProcess>();
        [System.Runtime.Serialization.IgnoreDataMember]
        public List<cf_business_processes> ReportBps { get; set; }
        public List<SubViewProfile> SubViews { get; set; } = new List<SubViewProfile>();

        /// <summary>The report's name and its id across installations (cf_view_profile_by_bp.view_name, unique_id).</summary>
        public string Name { get; set; }
        public Guid UniqueId { get; set; }

        /// <summary>The users and groups who may view the report (cf_view_security).</summary>
        public ViewUserList Users { get; set; } = new ViewUserList();

        /// <summary>
        /// Reads the report <paramref name="viewId"/>, or, for 0 or -1, makes the default monitor of <paramref name="bpid"/>;
        /// fails with NoMetricFound when there is no such report (or process).
        /// </summary>
        public void GetDataFromDbIncludeDefault(IEntityContext appContext, string sid, int? bpid, int viewId, int subViewId, bool isDownload)
        {
            var db = appContext.GetPersistenceContext();
            ViewId = viewId;
            if (viewId == 0 || viewId == -1)
            {
                var bp = bpid == null ? null : db.cf_business_processes.FirstOrDefault(b => b.bp_id == bpid.Value);
                if (bp == null)
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoMetricFound);
                }
                IncludeArchivedInst = true;
                ReportBps = new List<cf_business_processes> { bp };
                BpList = new List<ViewBusinessProcess> { new ViewBusinessProcess { Id = bp.bp_id, Name = bp.name } };
                SubViews = new List<SubViewProfile>();
                return;
            }
            var view = db.cf_view_profile_by_bp.Include("cf_business_processes").Include("report_subview").FirstOrDefault(v => v.view_id == viewId && !v.is_deleted);
            if (view == null)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NoMetricFound);
            }
            IncludeArchivedInst = view.include_archived_inst;
            Name = view.view_name;
            ReportBps = view.cf_business_processes.ToList();
            BpList = ReportBps.Where(b => b.is_deleted != 1).Select(b => new ViewBusinessProcess { Id = b.bp_id, Name = b.name }).ToList();
            ExternalUrl = view.external_url;
            ReportSubViews = view.report_subview.ToList();
            SubViews = ReportSubViews.Select(s => SubViewProfile.FromDb(db, s)).ToList();
        }

        /// <summary>
        /// Reads the saved report <paramref name="viewId"/> (its name, processes and parts: all, or only <paramref name="subViewId"/>
        /// unless <paramref name="isFillingAllSubViews"/>) with a context of its own; fails with NoMetricFound when there is none.
        /// </summary>
        public void GetDataFromDb(int viewId, int? subViewId = null, bool isFillingAllSubViews = true)
        {
            using (var appContext = new EntityContext())
            {
                GetDataFromDbIncludeDefault(appContext, null, null, viewId, 0, false);
            }
            if (!isFillingAllSubViews && subViewId.HasValue)
            {
                SubViews = SubViews.Where(s => s.SubViewId == subViewId.Value).ToList();
            }
        }

        /// <summary>The part <paramref name="subViewId"/> of the report; none when the report has no such part.</summary>
        public SubViewProfile GetSubViewProfile(int subViewId)
        {
            return SubViews?.FirstOrDefault(s => s.SubViewId == subViewId);
        }

        /// <summary>The heading of a regular column: the report's name for it, else the column's own name.</summary>
        public string GetRegularColumnDisplayName(ReportRegularColumnName column, int subViewId)
        {
            var named = GetSubViewProfile(subViewId)?.Columns?.FirstOrDefault(c => c.RegularColumnId == column && !string.IsNullOrEmpty(c.DisplayName));
            return named?.DisplayName ?? column.ToString();
        }

        /// <summary>The report's name for a variable column; none when the report does not rename it.</summary>
        public string GetVariableColumnDisplayName(Guid attributesGroupingId, int subViewId)
        {
            return GetSubViewProfile(subViewId)?.Columns?.FirstOrDefault(c => c.AttributesGroupingId == attributesGroupingId && !string.IsNullOrEmpty(c.DisplayName))?.DisplayName;
        }
    }
}
