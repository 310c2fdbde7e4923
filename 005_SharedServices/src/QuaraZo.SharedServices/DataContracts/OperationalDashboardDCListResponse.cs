/*
 * Gathers the operational dashboard's parts into one response: per-step rows, instance and
 * user-task totals, and milestone totals both now and in history. It also holds per-user and
 * per-team totals, running and likely-overdue task totals, and a duration summary. Every member is
 * nullable, so a part that is not filled stays null and is written out as null rather than left
 * out.
 */
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The performance dashboard of a business process: each part is filled when the caller's include list names it.
    /// </summary>
    [DataContract(Name = "operationaldashboardResponse", Namespace = "")]
    public class OperationalDashboardDCListResponse
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "dashboardId")]
        public int? DashboardId { get; set; }

        [DataMember(Name = "isAdmin")]
        public bool? IsAdmin { get; set; }

        [DataMember(Name = "lastUpdated")]
        public DateTime? LastUpdated { get; set; }

        [DataMember(Name = "operationalDashboards")]
        public OperationalDashboardDCList OperationalDashboardDCList { get; set; }

        [DataMember(Name = "totalInProgress")]
        public int? TotalInProgress { get; set; }

        [DataMember(Name = "totalSuspended")]
        public int? TotalSuspended { get; set; }

        [DataMember(Name = "userTaskInProgress")]
        public int? UserTaskInProgress { get; set; }

        [DataMember(Name = "userTaskSuspended")]
        public int? UserTaskSuspended { get; set; }

        [DataMember(Name = "milestoneTotals")]
        public MilestoneTotalDCList MilestoneTotalDCList { get; set; }

        /// <summary>
        /// Uses the same list type as MilestoneTotalDCList, so the current and history totals share
        /// the milestonetotal item shape.
        /// </summary>
        [DataMember(Name = "milestoneHistoryTotals")]
        public MilestoneTotalDCList MilestoneHistoryTotalDCList { get; set; }

        [DataMember(Name = "userTotals")]
        public ApproverTotalDCList UserTotalDCList { get; set; }

        /// <summary>
        /// The wire name userTotalAvailable is spelled differently from the property name, so
        /// search by both when tracing this value.
        /// </summary>
        [DataMember(Name = "userTotalAvailable")]
        public int? UserTotalAvaialble { get; set; }

        [DataMember(Name = "teamTotals")]
        public ApproverTotalDCList TeamTotalDCList { get; set; }

        [DataMember(Name = "teamTotalUnassigned")]
        public int? TeamTotalUnassigned { get; set; }

        /// <summary>
        /// These properties start with a lower-case letter and differ from their wire names
        /// (taskRunningTotals, taskLikelyOverdueTotals, instanceSummary), so map them by their
        /// DataMember names.
        /// </summary>
        [DataMember(Name = "taskRunningTotals")]
        public PerformanceMetricDCList taskRunningDCList { get; set; }

        [DataMember(Name = "taskLikelyOverdueTotals")]
        public TaskOverdueTotalDCList taskLikelyOverdueDCList { get; set; }

        [DataMember(Name = "likelyOverdueTotal")]
        public int? LikelyOverdueTotal { get; set; }

        [DataMember(Name = "instanceSummary")]
        public DurationSummaryDC instanceDurationSummary { get; set; }
    }
}
