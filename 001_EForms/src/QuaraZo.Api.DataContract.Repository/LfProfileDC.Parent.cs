using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// What a repository profile belongs to (a process or a scheduled report) and of which kind it is.
    /// </summary>
    public partial class LfProfileDC
    {
        /// <summary>
        /// The process id or the scheduling id, as <see cref="ParentType"/> says.
        /// </summary>
        [DataMember(Name = "parentId")]
        public int? ParentId { get; set; }

        /// <summary>
        /// Whether the profile belongs to a process or to a scheduled report.
        /// </summary>
        [DataMember(Name = "parentType")]
        public LfProfileParentType ParentType { get; set; }

        /// <summary>
        /// The scheduled report the profile belongs to (null while the schedule is not saved yet).
        /// </summary>
        [DataMember(Name = "schedulingId")]
        public int? SchedulingID { get; set; }

        /// <summary>Whether a scheduled report stores its files with this profile (one of the schedule's profiles).</summary>
        [DataMember(Name = "isSelected")]
        public bool IsSelected { get; set; }

        /// <summary>
        /// Whether the profile is one of the process (or report) or a global one.
        /// </summary>
        [DataMember(Name = "type")]
        public LfProfileType Type { get; set; }
    }
}
