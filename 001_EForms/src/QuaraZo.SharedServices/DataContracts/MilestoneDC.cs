/*
 * A process milestone, a list of milestones, and a page of milestones with a total count, as data
 * contracts.
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A milestone (stage) of a process diagram (cf_bp_milestones).
    /// </summary>
    [DataContract(Name = "milestone", Namespace = "")]
    public class MilestoneDC : BaseModel
    {
        /// <summary>
        /// Every member is nullable or a string with EmitDefaultValue = false, so only set members
        /// are written. The default of bool? and int? is null, so IsDeleted false and MOrder 0 are
        /// still written.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public int? Id { get; set; }

        [DataMember(Name = "processId", EmitDefaultValue = false)]
        public int? ProcessId { get; set; }

        [DataMember(Name = "isDeleted", EmitDefaultValue = false)]
        public bool? IsDeleted { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "bgColor", EmitDefaultValue = false)]
        public string BgColor { get; set; }

        [DataMember(Name = "mOrder", EmitDefaultValue = false)]
        public int? MOrder { get; set; }

        [DataMember(Name = "endsAt", EmitDefaultValue = false)]
        public string EndsAt { get; set; }
    }

    /// <summary>
    /// Serialized as "milestones" with one "milestone" item each.
    /// </summary>
    [CollectionDataContract(Name = "milestones", Namespace = "", ItemName = "milestone")]
    public class MilestoneDCList : BaseModelList<MilestoneDC>
    {
    }

    [DataContract(Name = "milestoneResponse", Namespace = "")]
    public class MilestoneDCListResponse
    {
        /// <summary>
        /// TotalCount does not set EmitDefaultValue = false, so a null count is still written.
        /// </summary>
        [DataMember(Name = "totalCount")]
        public int? TotalCount { get; set; }

        [DataMember(Name = "milestones")]
        public MilestoneDCList MilestoneDCList { get; set; }
    }
}
