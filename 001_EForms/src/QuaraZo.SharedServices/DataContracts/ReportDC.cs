/*
 * A report entry as a data contract; each member is left out of the output while it is unset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;
using E_Forms.WebApi.Version1.DataContracts;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A report (view profile) as the user lists it: its processes, name, creator, subviews, type and whether it is a
    /// favorite, scheduled, and administered by the user.
    /// </summary>
    [DataContract(Name = "report", Namespace = "")]
    public class ReportDC : BaseModel
    {
        /// <summary>
        /// All members set EmitDefaultValue = false, so null drops a member. Because the nullable
        /// default is null, IsFavorite false, IsAdmin false and ChartType 0 are still written.
        /// </summary>
        [DataMember(Name = "viewId", EmitDefaultValue = false)]
        public int? ViewId { get; set; }

        [DataMember(Name = "businessProcesses", EmitDefaultValue = false)]
        public BusinessProcessDCList BusinessProcesses { get; set; }

        [DataMember(Name = "viewName", EmitDefaultValue = false)]
        public string ViewName { get; set; }

        [DataMember(Name = "isFavorite", EmitDefaultValue = false)]
        public bool? IsFavorite { get; set; }

        /// <summary>
        /// A null list is omitted, but an empty list is written as an empty subViewIds member.
        /// </summary>
        [DataMember(Name = "subViewIds", EmitDefaultValue = false)]
        public List<int> SubViewIds { get; set; }

        [DataMember(Name = "createdBy", EmitDefaultValue = false)]
        public UserStubDC CreatedBy { get; set; }

        [DataMember(Name = "lastUpdated", EmitDefaultValue = false)]
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// Type is nullable, so an unset type is left out rather than written as the enum's default
        /// value.
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public ReportType? Type { get; set; }

        [DataMember(Name = "chartType", EmitDefaultValue = false)]
        public int? ChartType { get; set; }

        [DataMember(Name = "isAdmin", EmitDefaultValue = false)]
        public bool? IsAdmin { get; set; }

        /// <summary>
        /// HasSchedule is a string, not a bool, so whatever text the caller sets passes through;
        /// only null omits it.
        /// </summary>
        [DataMember(Name = "hasSchedule", EmitDefaultValue = false)]
        public string HasSchedule { get; set; }
    }
}
