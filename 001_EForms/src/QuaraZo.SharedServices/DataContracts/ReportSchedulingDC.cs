/*
 * Report schedules as data contracts: one schedule, a list of schedules, and a page of schedules
 * with a total count. Schedule members are nullable or strings with EmitDefaultValue = false, so
 * only the members that are set are written.
 */
using System;
using System.Runtime.Serialization;
using QuaraZo.EntityModels.EntityViewModel;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A report schedule as the user lists it: its name, report and subview, creator, state, runs and whether it is a favorite.</summary>
    [DataContract(Name = "scheduling", Namespace = "")]
    public class ReportSchedulingDC : BaseModel
    {
        [DataMember(Name = "schedulingId", EmitDefaultValue = false)]
        public int? SchedulingId { get; set; }

        [DataMember(Name = "schedulingName", EmitDefaultValue = false)]
        public string SchedulingName { get; set; }

        [DataMember(Name = "viewId", EmitDefaultValue = false)]
        public int? ViewId { get; set; }

        [DataMember(Name = "subViewId", EmitDefaultValue = false)]
        public int? SubViewId { get; set; }

        [DataMember(Name = "reportName", EmitDefaultValue = false)]
        public string ReportName { get; set; }

        [DataMember(Name = "createdBy", EmitDefaultValue = false)]
        public UserStubDC CreatedBy { get; set; }

        [DataMember(Name = "isActive", EmitDefaultValue = false)]
        public bool? IsActive { get; set; }

        /// <summary>
        /// LastTriggerTime and NextTriggerTime are nullable, so either time can be left unset and
        /// omitted rather than written as DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "lastTriggerTime", EmitDefaultValue = false)]
        public DateTime? LastTriggerTime { get; set; }

        [DataMember(Name = "nextTriggerTime", EmitDefaultValue = false)]
        public DateTime? NextTriggerTime { get; set; }

        [DataMember(Name = "isFavorite", EmitDefaultValue = false)]
        public bool? IsFavorite { get; set; }
    }

    /// <summary>
    /// This list has no CollectionDataContract attribute, so its serialized names come from the
    /// data contract serializer's default collection naming.
    /// </summary>
    public class ReportSchedulingDCList : BaseModelList<ReportSchedulingDC>
    {
    }

    [DataContract(Name = "schedulingResponse", Namespace = "")]
    public class ReportSchedulingDCListResponse
    {
        /// <summary>
        /// TotalCount is a plain int without EmitDefaultValue = false, so an empty page still
        /// writes totalCount 0.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "schedulings")]
        public ReportSchedulingDCList ReportSchedulingDCList { get; set; }
    }
}
